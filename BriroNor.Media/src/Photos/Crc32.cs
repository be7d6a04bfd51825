using System.Buffers.Binary;

namespace BriroNor.Media.Photos;

/// <summary>CRC-32 (reflected polynomial 0xEDB88320, inverted init and xorout), computed eight bytes at a time rather than one table lookup per byte.</summary>
internal static class Crc32
{
    /// <summary>The tables of slicing-by-eight - row zero (<c>Tables[0]</c>) is the classical per-byte one, each next row the one that moves its byte one byte further on.</summary>
    private static readonly uint[][] Tables = BuildTables();

    /// <summary>Folds <paramref name="data"/> into a running CRC; start with zero.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        var t = Tables;

        // Inverting on entry and exit gives the inverted init and xorout, so chained calls
        // starting from zero yield the standard CRC.
        crc = ~crc;

        while (data.Length >= 8)
        {
            // the eight bytes as two little-endian words, the first folded with the running value
            var a = crc ^ BinaryPrimitives.ReadUInt32LittleEndian(data);
            var b = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);

            // The first byte has the most bytes still to pass through, so it takes the highest
            // table (t[7]), and the last byte takes t[0].
            crc = t[7][a & 0xFF] ^ t[6][(a >>> 8) & 0xFF] ^ t[5][(a >>> 16) & 0xFF] ^ t[4][a >>> 24]
                ^ t[3][b & 0xFF] ^ t[2][(b >>> 8) & 0xFF] ^ t[1][(b >>> 16) & 0xFF] ^ t[0][b >>> 24];

            data = data[8..];
        }

        foreach (var value in data)
            crc = t[0][(crc ^ value) & 0xff] ^ crc >> 8;

        return ~crc;
    }

    private static uint[][] BuildTables()
    {
        var rows = new uint[8][];
        rows[0] = new uint[256];

        // The classical CRC-32 table - the bit by bit division by the (reflected) polynomial, for each value
        for (uint i = 0; i < 256; i++)
        {
            uint crc = i;

            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? 0xEDB8_8320 ^ crc >> 1 : crc >> 1;

            rows[0][i] = crc;
        }

        for (int row = 1; row < 8; row++)
        {
            rows[row] = new uint[256];

            for (int value = 0; value < 256; value++)
                rows[row][value] = rows[row - 1][value] >> 8 ^ rows[0][(int)rows[row - 1][value] & 0xFF];
        }

        return rows;
    }
}
