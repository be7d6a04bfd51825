using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace BriroNor.Media.Photos;

/// <summary>
/// Just enough of a TIFF, or a TIFF-based raw format, to say what an image is: its size, its make,
/// when it was taken, and how far its declared structure reaches.
///
/// Everything with an offset gets read only once it has been seen to fit the backing. IFDs
/// (ExifIFD / SubIFD / the next-IFD chain, all of which can point anywhere) are reached through a
/// bounded queue rather than recursion.
/// </summary>
internal sealed class TiffStructure
{
    /// <summary>
    /// Fills destination with the bytes at offset; returning false means they could not be read,
    /// and the parse treats that as a failed read, never as zeros.
    /// </summary>
    public delegate bool ReadAt(long offset, Span<byte> destination);

    /// <summary>One past the last byte the structure claimed — the frontier.</summary>
    public long End { get; private set; }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public string? Make { get; private set; }
    public DateTime? Taken { get; private set; }
    public bool IsDng { get; private set; }

    /// <summary>The raw data offset a Panasonic RW2 declares (tag 280); zero otherwise.</summary>
    public long RawDataOffset { get; private set; }

    public bool HasImageData { get; private set; }

    private readonly ReadAt _read;
    private readonly long _limit;

    private bool _little;

    /// <summary>IFD0 DateTime, the fallback when the file names no DateTimeOriginal.</summary>
    private DateTime? _modified;
    public ushort Magic { get; private set; }

    private TiffStructure(ReadAt read, long limit) { _read = read; _limit = limit; }

    /// <summary>
    /// Eight bytes are needed because the first IFD's offset sits in bytes 4 to 7. Besides the
    /// plain II/MM forms with 42, this accepts II with 0x55 and the II/MM variants whose bytes 2
    /// and 3 are letters.
    /// </summary>
    public static bool IsHeader(ReadOnlySpan<byte> h) =>
        h.Length >= 8 &&
        (h[0] == 'I' && h[1] == 'I' && (h[2] == 42 || h[2] == 0x55) && h[3] == 0 ||
         h[0] == 'M' && h[1] == 'M' && h[2] == 0 && h[3] == 42 ||
         h[0] == 'I' && h[1] == 'I' && h[2] == 'R' && h[3] is (byte)'O' or (byte)'S' ||
         h[0] == 'M' && h[1] == 'M' && h[2] == 'O' && h[3] == 'R');

    /// <summary>
    /// Null when the header is not recognised or no IFD at all could be read.
    /// </summary>
    public static TiffStructure? Parse(ReadAt read, long limit)
    {
        var t = new TiffStructure(read, limit);
        return t.Walk() ? t : null;
    }

    private bool Walk()
    {
        Span<byte> h = stackalloc byte[8];
        if (!_read(0, h) || !IsHeader(h)) return false;

        // Every later multi-byte read follows this byte order, so it must be set before Magic and
        // the first offset are read.
        _little = h[0] == 'I';
        Magic = U16(h[2..]);
        uint first = U32(h[4..]);
        // The header's eight bytes are always claimed, even if nothing else is.
        End = 8;

        var queue = new Queue<(long offset, bool chain)>();
        var seen = new HashSet<long>();
        // Only IFDs reached by the next-IFD chain carry the chain flag. Sub and Exif IFDs are
        // read, but their next pointers are not followed.
        queue.Enqueue((first, true));

        int ifds = 0;
        // The seen set stops cycles, and the cap of 64 bounds the work when a file names many
        // distinct IFDs.
        while (queue.Count > 0 && ifds < 64)
        {
            // The queue can name the same IFD twice; the seen set is the cycle guard.
            var (offset, chain) = queue.Dequeue();
            // An offset below 8 would overlap the header, and one at or past the limit cannot be
            // read.
            if (offset < 8 || offset >= _limit || !seen.Add(offset)) continue;
            // A bad IFD fails the whole parse only until one has been read; after that it is just
            // skipped.
            if (!ReadIfd(offset, chain, queue)) { if (ifds == 0) return false; continue; }
            ifds++;
        }

        // DateTimeOriginal wins; IFD0's DateTime is the fallback.
        Taken ??= _modified;

        return ifds > 0;
    }

    private bool ReadIfd(long offset, bool chain, Queue<(long, bool)> queue)
    {
        Span<byte> head = stackalloc byte[2];
        if (!_read(offset, head)) return false;
        int count = U16(head);
        // No real TIFF has thousands of tags.
        if (count is 0 or > 1000) return false;

        // The count is capped at 1000, so this is at most 12,004 bytes: 12 per entry plus the
        // 4-byte next-IFD offset.
        var body = new byte[count * 12 + 4];
        if (!_read(offset + 2, body)) return false;
        Grow(offset + 2 + body.Length);

        int width = 0, height = 0;
        long[]? strips = null, stripBytes = null, tiles = null, tileBytes = null;
        long jpg = 0, jpgLen = 0;

        for (int i = 0; i < count; i++)
        {
            var e = body.AsSpan(i * 12, 12);
            int tag = U16(e), type = U16(e[2..]);
            uint n = U32(e[4..]);
            if (type is 0 or > 13) return false;

            // For example, 10 values of type 5 (8 bytes each) take 80 bytes. The uint-by-int
            // product is computed as long, so it cannot wrap.
            long bytes = n * TypeSize(type);
            // An array bigger than the file it is claimed to be in is the lie about itself, not a
            // reason to chase its offset.
            if (bytes > _limit) return false;
            // Arrays of 4 bytes or fewer sit inline in the entry's value field, and -1 marks that
            // case.
            long data = bytes > 4 ? U32(e[8..]) : -1;
            // An out-of-range array drops only this tag. The rest of the IFD is still read.
            if (data >= 0) { if (data + bytes > _limit) continue; Grow(data + bytes); }

            switch (tag)
            {
                case 256: width = (int)Value(e, type); break;
                case 257: height = (int)Value(e, type); break;
                // These tags only stand for size and raw offset when Magic is 0x55; under any
                // other magic they fall through.
                case 2 when Magic == 0x55: width = (int)Value(e, type); break;
                case 3 when Magic == 0x55: height = (int)Value(e, type); break;
                case 280 when Magic == 0x55: RawDataOffset = Value(e, type); break;
                // The first Make found wins over any later IFD's.
                case 271: Make ??= String(e, n, data); break;
                case 306:
                    if (_modified is null) _modified = ParseDate(String(e, n, data));
                    break;
                case 36867: Taken ??= ParseDate(String(e, n, data)); break; // DateTimeOriginal
                case 273: strips = Values(e, type, n, data); break;
                case 279: stripBytes = Values(e, type, n, data); break;
                case 324: tiles = Values(e, type, n, data); break;
                case 325: tileBytes = Values(e, type, n, data); break;
                case 513: jpg = Value(e, type); break;            // JPEG interchange format
                case 514: jpgLen = Value(e, type); break;
                case 50706: IsDng = true; break;                   // DNGVersion present at all
                case 330:                                          // SubIFDs
                    foreach (long sub in Values(e, type, n, data) ?? [])
                        queue.Enqueue((sub, false));
                    break;
                case 34665:                                        // ExifIFD
                    queue.Enqueue((Value(e, type), false));
                    break;
            }
        }

        AddData(strips, stripBytes);
        AddData(tiles, tileBytes);
        // JPEG data counts only when both offset and length are positive and the whole range fits
        // the limit.
        if (jpg > 0 && jpgLen > 0 && jpg + jpgLen <= _limit) { Grow(jpg + jpgLen); HasImageData = true; }

        // The largest size any IFD names is the picture's.
        if ((long)width * height > (long)Width * Height) { Width = width; Height = height; }

        if (chain)
        {
            // The next-IFD offset is the last 4 bytes of body, right after the entries.
            long next = U32(body.AsSpan(count * 12));
            if (next != 0) queue.Enqueue((next, true));
        }

        return true;
    }

    private void AddData(long[]? offsets, long[]? counts)
    {
        // Offsets and counts are paired by index, so mismatched lengths claim nothing.
        if (offsets is null || counts is null || offsets.Length != counts.Length) return;
        for (int i = 0; i < offsets.Length; i++)
            if (counts[i] > 0 && offsets[i] + counts[i] <= _limit)
            { Grow(offsets[i] + counts[i]); HasImageData = true; }
    }

    /// <summary>
    /// End only ever grows.
    /// </summary>
    private void Grow(long end) { if (end > End) End = end; }

    /// <summary>
    /// A SHORT is read as its first 16 bits; any other type is read as 32 bits.
    /// </summary>
    private long Value(ReadOnlySpan<byte> e, int type) => type == 3 ? U16(e[8..]) : U32(e[8..]);

    /// <summary>An IFD entry's values — inline when the array fits the entry's four bytes, at the
    /// target otherwise. Null when the array is too long, of a non-integer type, or unreadable.</summary>
    private long[]? Values(ReadOnlySpan<byte> e, int type, uint n, long dataOffset)
    {
        // Only SHORT, LONG and IFD arrays are read, up to 100,000 values.
        if (n > 100_000 || n == 0 || type is not (3 or 4 or 13)) return null;
        int w = type == 3 ? 2 : 4;
        var buf = new byte[n * w];
        if (dataOffset < 0) e.Slice(8, buf.Length).CopyTo(buf);
        else if (!_read(dataOffset, buf)) return null;
        var v = new long[n];
        for (int i = 0; i < n; i++)
            v[i] = w == 2 ? U16(buf.AsSpan(i * 2)) : U32(buf.AsSpan(i * 4));
        return v;
    }

    private string? String(ReadOnlySpan<byte> e, uint n, long dataOffset)
    {
        // Strings longer than 256 bytes are ignored. Trailing NULs and spaces are trimmed.
        if (n is > 256 or 0) return null;
        var buf = new byte[n];
        if (dataOffset < 0) e.Slice(8, (int)n).CopyTo(buf);
        else if (!_read(dataOffset, buf)) return null;
        return Encoding.ASCII.GetString(buf).TrimEnd('\0', ' ');
    }

    /// <summary>EXIF's "2026:05:30 12:19:48", no zone. An unparseable date, or one no later than
    /// 1980, is no date.</summary>
    private static DateTime? ParseDate(string? s) =>
        s is not null && DateTime.TryParseExact(s, "yyyy:MM:dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d.Year > 1980
            ? d : null;

    /// <summary>
    /// Types 1, 2, 6 and 7 take one byte each. Types above 13 never get here, because ReadIfd
    /// rejects them.
    /// </summary>
    private static int TypeSize(int type) => type switch
    {
        3 or 8 => 2, 4 or 9 or 11 or 13 => 4, 5 or 10 or 12 => 8, _ => 1
    };

    private ushort U16(ReadOnlySpan<byte> b) => _little ? BinaryPrimitives.ReadUInt16LittleEndian(b) : BinaryPrimitives.ReadUInt16BigEndian(b);
    private uint U32(ReadOnlySpan<byte> b) => _little ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b);
}
