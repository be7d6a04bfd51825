/*
 * Reads a byte span as a most-significant-bit-first bit stream, dropping the H.264/HEVC
 * emulation-prevention byte 0x03 that follows two zero bytes. On top of single bits it decodes
 * unsigned and signed Exp-Golomb codes. Running past the end sets Failed, and every later read
 * yields zero bits, so a caller can parse a whole header and check Failed once at the end.
 */
namespace BriroNor.Media.Video;

internal ref struct BitReader(ReadOnlySpan<byte> data)
{
    private readonly ReadOnlySpan<byte> _data = data;
    /// <summary>
    /// _bit starts at 8 and _byteIndex at -1 so the first Bit call loads byte 0; _zeros counts
    /// consecutive zero bytes already returned.
    /// </summary>
    private int _bit = 8, _byteIndex = -1, _zeros;
    private int _current;

    public bool Failed { readonly get; private set; }

    private bool NextByte()
    {
        byte b;

        while (true)
        {
            _byteIndex++;
            if (_byteIndex >= _data.Length)
            {
                Failed = true;
                return false;
            }

            b = _data[_byteIndex];
            // Resetting the count after a dropped 0x03 means a following 00 00 03 sequence needs
            // two fresh zero bytes before it is treated as an escape again.
            if (_zeros >= 2 && b == 3)
            {
                _zeros = 0;
                continue;
            }
            break;
        }

        _zeros = b == 0 ? _zeros + 1 : 0;
        _current = b;
        _bit = 0;
        return true;
    }

    public uint Bit()
    {
        if (_bit == 8 && !NextByte())
            return 0;
        return (uint)(_current >> (7 - _bit++)) & 1;
    }

    public uint Bits(int n)
    {
        uint value = 0;
        for (var i = 0; i < n; i++)
            value = (value << 1) | Bit();
        return value;
    }

    public void Skip(int n)
    {
        for (var i = 0; i < n; i++)
            Bit();
    }

    public uint Ue()
    {
        var leadingZeros = 0;
        // More than 31 leading zeros cannot encode a 32-bit value, so the read fails instead of
        // shifting out of range.
        while (Bit() == 0 && !Failed)
            if (++leadingZeros > 31)
            {
                Failed = true;
                return 0;
            }

        // Example: bits 00111 give leadingZeros 2, then Bits(2) reads 11 = 3, so the result is (4
        // - 1) + 3 = 6.
        return leadingZeros == 0 ? 0 : ((1u << leadingZeros) - 1) + Bits(leadingZeros);
    }

    public int Se()
    {
        var code = Ue();
        // Odd codes map to positive values and even codes to negative ones: 1→1, 2→-1, 3→2, 4→-2.
        return (code & 1) == 0 ? -(int)(code / 2) : (int)((code + 1) / 2);
    }
}
