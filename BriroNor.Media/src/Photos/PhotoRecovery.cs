using System.Buffers.Binary;
using BriroNor.Media.Sources;

namespace BriroNor.Media.Photos;

internal sealed class JpegFormat : PhotoFormat
{
    public override string Name => "JPEG";
    // The start-of-image marker is always followed by the next marker's 0xFF.
    public override bool Matches(ReadOnlySpan<byte> h) => h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF;

    public override PhotoMeasure? Measure(SourceReader r)
    {
        // The start-of-image marker was already checked by Matches; the marker segments follow it.
        if (!r.Skip(2)) return null;
        int width = 0, height = 0;
        DateTime? taken = null;
        Span<byte> body = stackalloc byte[6];
        while (true)
        {
            if (!r.TryReadByte(out byte ff) || ff != 0xFF) return null;
            byte marker;
            // Any number of 0xFF fill bytes may come before a marker.
            do { if (!r.TryReadByte(out marker)) return null; } while (marker == 0xFF);
            // The end-of-image marker ends the file right after its two bytes.
            if (marker == 0xD9) break;
            // Restart markers and TEM stand alone, without a length.
            if (marker is 0x01 or (>= 0xD0 and <= 0xD7)) continue;
            // 0x00 is no marker, and a second start of image means the data is not one JPEG.
            if (marker is 0x00 or 0xD8) return null;

            // The segment length counts its own two bytes.
            if (!r.TryU16BE(out ushort length) || length < 2) return null;
            long segment = r.Position;
            // SOF0 to SOF15 carry precision, height and width; C4, C8 and CC are other markers.
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC) && length >= 7)
            {
                if (!r.TryRead(body[..5])) return null;
                height = BinaryPrimitives.ReadUInt16BigEndian(body[1..]);
                width = BinaryPrimitives.ReadUInt16BigEndian(body[3..]);
            }
            else if (marker == 0xE1 && taken is null && length > 8 &&
                     r.TryRead(body) && body.SequenceEqual("Exif\0\0"u8))
            {
                // The Exif block is a TIFF whose offsets count from its own header, right after
                // "Exif\0\0".
                long tiff = r.Offset;
                var t = TiffStructure.Parse(
                    (long offset, Span<byte> dest) => r.TryReadAt(tiff + offset, dest), length - 8);
                taken = t?.Taken;
            }
            r.Position = segment;
            if (!r.Skip(length - 2)) return null;

            if (marker != 0xDA) continue;
            // After a start of scan comes entropy-coded data, in which 0xFF is followed by a
            // stuffed 0x00 or a restart marker; any other byte after 0xFF is the next marker.
            while (true)
            {
                // A picture whose end never comes within MaxLength is not a whole picture.
                if (!r.SkipPast(0xFF) || !r.TryReadByte(out byte next)) return null;
                if (next is 0x00 or (>= 0xD0 and <= 0xD7)) continue;
                // Back onto the marker's 0xFF, for the segment loop to read.
                r.Position -= 2;
                break;
            }
        }
        if (width <= 0 || height <= 0) return null;
        // After the end-of-image marker the reader sits at the end of the file.
        return new PhotoMeasure(r.Offset, ".jpg", width, height, taken, 0);
    }
}

internal sealed class PngFormat : PhotoFormat
{
    public override string Name => "PNG";
    public override bool Matches(ReadOnlySpan<byte> h) =>
        h[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

    public override PhotoMeasure Measure(SourceReader r)
    {
        // The PNG signature was already checked by Matches; chunks start right after its 8 bytes.
        if (!r.Skip(8)) return null;
        int width = 0, height = 0;
        bool first = true;
        var data = new byte[64 << 10];
        Span<byte> typeBytes = stackalloc byte[4];
        while (true)
        {
            // Lengths above 2^31-1 are invalid PNG and would also overflow the int chunk reads
            // below.
            if (!r.TryU32BE(out uint length) || length > 0x7FFFFFFF || !r.TryRead(typeBytes))
                return null;
            // Chunk types are four ASCII letters; anything else means the data is not PNG and the
            // run ends here.
            foreach (byte c in typeBytes) if (!char.IsAsciiLetter((char)c)) return null;
            if (first)
            {
                // IHDR must come first and always holds exactly 13 bytes, so a mismatch rejects
                // the candidate early.
                if (!typeBytes.SequenceEqual("IHDR"u8) || length != 13) return null;
                first = false;
            }
            // The CRC covers the type bytes and the data but not the length field.
            uint crc = Crc32.Update(0, typeBytes);
            long left = length;
            bool isHeader = typeBytes.SequenceEqual("IHDR"u8);
            // Chunk data is read in 64 KiB pieces so a large IDAT never needs a buffer of its own
            // size.
            while (left > 0)
            {
                int n = (int)Math.Min(left, data.Length);
                if (!r.TryRead(data.AsSpan(0, n))) return null;
                if (isHeader)
                {
                    // IHDR is 13 bytes, so it always arrives in one piece with width and height as
                    // its first two big-endian ints.
                    width = BinaryPrimitives.ReadInt32BigEndian(data);
                    height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4));
                }
                crc = Crc32.Update(crc, data.AsSpan(0, n));
                left -= n;
            }
            // A CRC mismatch means the bytes belong to something else or are damaged, so the whole
            // photo is dropped.
            if (!r.TryU32BE(out uint fileCrc) || fileCrc != crc) return null;
            if (typeBytes.SequenceEqual("IEND"u8)) break;
        }
        // Widths read as signed ints, so values of 2^31 and above come out negative and are
        // rejected here.
        if (width <= 0 || height <= 0) return null;
        // After IEND the reader sits at the end of the file, so its offset is the photo's length.
        return new PhotoMeasure(r.Offset, ".png", width, height, null, 0);
    }
}

internal sealed class GifFormat : PhotoFormat
{
    public override string Name => "GIF";
    public override bool Matches(ReadOnlySpan<byte> h) =>
        h[..6].SequenceEqual("GIF89a"u8) || h[..6].SequenceEqual("GIF87a"u8);

    public override PhotoMeasure Measure(SourceReader r)
    {
        Span<byte> head = stackalloc byte[13];
        if (!r.TryRead(head)) return null;
        int width = BinaryPrimitives.ReadUInt16LittleEndian(head[6..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(head[8..]);
        // A colour table holds 3 * 2^(n+1) bytes; for example, n = 7 gives 3 * 256 = 768.
        if ((head[10] & 0x80) != 0 && !r.Skip(3 * (2 << (head[10] & 7)))) return null;

        int frames = 0;
        var image = new byte[9];
        while (true)
        {
            if (!r.TryReadByte(out byte b)) return null;
            switch (b)
            {
                case 0x3B:                        // trailer
                    // A trailer without any image descriptor before it does not make a usable
                    // picture.
                    if (frames <= 0 || width <= 0 || height <= 0) return null;
                    return new PhotoMeasure(r.Offset, ".gif", width, height, null, 0);
                case 0x21:                        // extension: label + sub-blocks
                    if (!r.TryReadByte(out _) || !SkipSubBlocks(r)) return null;
                    break;
                case 0x2C:                        // image descriptor
                    if (!r.TryRead(image)) return null;
                    if ((image[8] & 0x80) != 0 && !r.Skip(3 * (2 << (image[8] & 7)))) return null;
                    // The LZW minimum code size is only valid from 2 to 12; other values mean the
                    // data is not GIF.
                    if (!r.TryReadByte(out byte lzw) || lzw is < 2 or > 12 || !SkipSubBlocks(r)) return null;
                    frames++;
                    break;
                default:
                    return null;
            }
        }
    }

    private static bool SkipSubBlocks(SourceReader r)
    {
        while (true)
        {
            if (!r.TryReadByte(out byte len)) return false;
            // A zero-length sub-block ends the chain.
            if (len == 0) return true;
            if (!r.Skip(len)) return false;
        }
    }
}

internal sealed class BmpFormat : PhotoFormat
{
    public override string Name => "BMP";

    public override bool Matches(ReadOnlySpan<byte> h)
    {
        // The two reserved words at offset 6 must be zero, which cuts down false matches on "BM".
        bool ok = h[0] == (byte)'B' && h[1] == (byte)'M' &&
                  BinaryPrimitives.ReadUInt32LittleEndian(h[6..]) == 0;
        if (!ok) return false;
        uint dib = BinaryPrimitives.ReadUInt32LittleEndian(h[14..]);
        // Only the known DIB header sizes are accepted.
        return dib is 12 or 40 or 52 or 56 or 108 or 124;
    }

    public override PhotoMeasure? Measure(SourceReader r)
    {
        Span<byte> h = stackalloc byte[26];
        if (!r.TryRead(h)) return null;
        // The file header states the whole file's length, which must hold both headers and fit
        // the readable range.
        long length = BinaryPrimitives.ReadUInt32LittleEndian(h[2..]);
        uint dib = BinaryPrimitives.ReadUInt32LittleEndian(h[14..]);
        if (length < 14 + dib || r.Start + length > r.Limit) return null;

        int width, height;
        if (dib == 12)
        {
            // The old OS/2 header holds 16-bit width and height.
            width = BinaryPrimitives.ReadUInt16LittleEndian(h[18..]);
            height = BinaryPrimitives.ReadUInt16LittleEndian(h[20..]);
        }
        else
        {
            width = BinaryPrimitives.ReadInt32LittleEndian(h[18..]);
            // A negative height marks rows stored top-down.
            height = Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(h[22..]));
        }
        if (width <= 0 || height <= 0) return null;
        return new PhotoMeasure(length, ".bmp", width, height, null, 0);
    }
}

internal sealed class WebpFormat : PhotoFormat
{
    public override string Name => "WEBP";
    public override bool Matches(ReadOnlySpan<byte> h) =>
        h[..4].SequenceEqual("RIFF"u8) && h[8..12].SequenceEqual("WEBP"u8);

    public override PhotoMeasure Measure(SourceReader r)
    {
        Span<byte> h = stackalloc byte[30];
        if (!r.TryRead(h)) return null;
        // The RIFF size leaves out the 8-byte RIFF header itself, so 8 is added to give the file
        // length.
        long length = (long)BinaryPrimitives.ReadUInt32LittleEndian(h[4..]) + 8;
        // 30 bytes are needed to read the VP8X, VP8L or VP8 dimensions at all.
        if (length < 30 || length > MaxLength || r.Start + length > r.Limit) return null;

        int width = 0, height = 0;
        Span<byte> kind = h.Slice(12, 4), c = h[20..];
        if (kind.SequenceEqual("VP8X"u8))
        {
            // Flags, 3 reserved bytes, then 24-bit canvas width-1 and height-1.
            width = 1 + (c[4] | (c[5] << 8) | (c[6] << 16));
            height = 1 + (c[7] | (c[8] << 8) | (c[9] << 16));
        }
        else if (kind.SequenceEqual("VP8L"u8) && c[0] == 0x2F)
        {
            // VP8L packs 14-bit width-1 and height-1 right after the 0x2F signature byte.
            uint bits = BinaryPrimitives.ReadUInt32LittleEndian(c[1..]);
            width = 1 + (int)(bits & 0x3FFF);
            height = 1 + (int)((bits >> 14) & 0x3FFF);
        }
        else if (kind.SequenceEqual("VP8 "u8) && c[3] == 0x9D && c[4] == 0x01 && c[5] == 0x2A)
        {
            // Keyframe header after the 3-byte frame tag.
            width = BinaryPrimitives.ReadUInt16LittleEndian(c[6..]) & 0x3FFF;
            height = BinaryPrimitives.ReadUInt16LittleEndian(c[8..]) & 0x3FFF;
        }
        else return null;
        if (width <= 0 || height <= 0) return null;
        return new PhotoMeasure(length, ".webp", width, height, null, 0);
    }
}

internal sealed class HeifFormat : PhotoFormat
{
    private static readonly HashSet<string> Brands = new()
    {
        "heic", "heix", "hevc", "heim", "heis", "hevm", "hevs", "mif1", "msf1",
        "avif", "avis", "crx ",
    };
    private static readonly HashSet<string> TopLevel = new()
    {
        "ftyp", "meta", "moov", "mdat", "free", "skip", "uuid", "wide", "pdin", "idat",
    };

    public override string Name => "HEIC";
    public override long MaxLength => 512L << 20;
    public override bool Matches(ReadOnlySpan<byte> h)
    {
        if (!h[4..8].SequenceEqual("ftyp"u8)) return false;
        uint size = BinaryPrimitives.ReadUInt32BigEndian(h);
        // A real ftyp box is small; sizes outside 16..256 reject random matches of the "ftyp"
        // text.
        if (size < 16 || size > 256) return false;
        // The major brand follows the box type.
        return Brands.Contains(System.Text.Encoding.ASCII.GetString(h.Slice(8, 4)));
    }

    public override PhotoMeasure Measure(SourceReader r)
    {
        var four = new byte[4];
        var brand = new byte[4];
        string brandName = "";
        bool hasData = false;
        int width = 0, height = 0;
        long end = 0;
        while (true)
        {
            long start = r.Position;
            if (!r.TryU32BE(out uint size) || !r.TryRead(four)) break;
            string type = System.Text.Encoding.ASCII.GetString(four);
            // The first unknown box type is taken as the end of the file.
            if (!TopLevel.Contains(type)) break;   // end of the ISOBMFF run
            long boxSize = size;
            // A size of 1 means a 64-bit size follows the type.
            if (size == 1) { if (!r.TryU64BE(out ulong big)) break; boxSize = (long)big; }
            // A size of 0 ("to end of file") is not accepted, because the end cannot be known
            // inside raw drive data.
            if (boxSize < 8 || size == 0 || start + boxSize > r.Limit) break;

            if (type == "ftyp")
            {
                if (!r.TryRead(brand)) return null;
                brandName = System.Text.Encoding.ASCII.GetString(brand);
            }
            else if (type == "mdat")
            {
                hasData = true;
            }
            else if (type == "meta" && boxSize < (4 << 20))
            {
                // The largest ispe in the meta box is the full-resolution image;
                // thumbnail records are the small ones.
                (width, height) = LargestImage(r, start, boxSize);
            }

            end = start + boxSize;
            r.Position = end;
        }
        // Without mdat there are no pixels, and without ftyp the brand, and so the extension, is
        // unknown.
        if (!hasData || brandName.Length == 0) return null;
        string ext = brandName == "crx " ? ".cr3" : brandName.StartsWith("avi") ? ".avif" : ".heic";
        return new PhotoMeasure(end - r.Start, ext, width, height, null, 0);
    }

    /// <summary>Finds the largest spatial-extents (ispe) record inside the meta box.</summary>
    private static (int Width, int Height) LargestImage(SourceReader r, long boxStart, long size)
    {
        var meta = new byte[size];
        long saved = r.Position;
        r.Position = boxStart;
        bool ok = r.TryRead(meta);
        r.Position = saved;
        if (!ok) return (0, 0);

        int width = 0, height = 0;
        ReadOnlySpan<byte> target = "ispe"u8;
        var span = meta.AsSpan();
        int at = span.IndexOf(target);
        // Each ispe record has its 4-byte type, 4 bytes of version and flags, then the width and
        // height.
        while (at >= 0 && at + 16 <= span.Length)
        {
            int w = (int)BinaryPrimitives.ReadUInt32BigEndian(span[(at + 8)..]);
            int h = (int)BinaryPrimitives.ReadUInt32BigEndian(span[(at + 12)..]);
            if ((long)w * h > (long)width * height)
            {
                width = w;
                height = h;
            }
            // The search restarts after the current match so the same record is not found again.
            int next = span[(at + 4)..].IndexOf(target);
            at = next < 0 ? -1 : at + 4 + next;
        }
        return (width, height);
    }
}

internal sealed class TiffFormat : PhotoFormat
{
    public override string Name => "TIFF / RAW";
    public override long MaxLength => 256L << 20;   // RAW files run tens of megabytes.
    public override bool Matches(ReadOnlySpan<byte> h) => TiffStructure.IsHeader(h);

    public override PhotoMeasure Measure(SourceReader r)
    {
        var head = new byte[12];
        // The first 12 bytes decide the extension: the byte-order mark, then any vendor magic at
        // offsets 2 and 8.
        if (!r.TryReadAt(0, head)) return null;
        var t = TiffStructure.Parse(
            (long offset, Span<byte> dest) => r.TryReadAt(offset, dest), r.Limit - r.Start);
        if (t == null || t.Width <= 0 || t.Height <= 0) return null;

        // Camera RAW: give the file its directories plus its pixel block of
        // width x height x 2 bytes, rounded up.
        if (t.RawDataOffset > 0 && t.RawDataOffset < r.Limit - r.Start)
        {
            // An extra 64 KiB is added after the pixel block; for example, 6000x4000 gives offset
            // + 48,000,000 + 65,536.
            long block = t.RawDataOffset + 2L * t.Width * t.Height + (64 << 10);
            string camera = Extension(t, head);
            return new PhotoMeasure(Math.Max(t.End, t.RawDataOffset), camera, t.Width, t.Height, t.Taken, block);
        }

        if (!t.HasImageData) return null;
        string ext = Extension(t, head);
        // ORF pixel data lies outside the IFDs - allow 2 bytes per sensor site past the directories.
        if (ext == ".orf")
            return new PhotoMeasure(t.End, ext, t.Width, t.Height, t.Taken,
                                    t.End + 2L * t.Width * t.Height);
        return new PhotoMeasure(t.End, ext, t.Width, t.Height, t.Taken, 0);
    }

    private static string Extension(TiffStructure t, ReadOnlySpan<byte> head)
    {
        // CR2 marks itself with "CR" at offset 8, after the normal TIFF header.
        if (head[8] == 'C' && head[9] == 'R') return ".cr2";
        // ORF and RW2 swap the usual 42 magic number for their own bytes at offset 2.
        if (head[2] == 'R' || head[2] == 'O') return ".orf";
        if (head[2] == 'U') return ".rw2";
        if (t.IsDng) return ".dng";
        string make = t.Make?.ToUpperInvariant() ?? "";
        return make.StartsWith("NIKON") ? ".nef"
             : make.StartsWith("SONY") ? ".arw"
             : make.StartsWith("PENTAX") || make.StartsWith("RICOH") ? ".pef"
             : make.StartsWith("SAMSUNG") ? ".srw"
             : make.StartsWith("OLYMPUS") ? ".orf"
             : make.StartsWith("PANASONIC") ? ".rw2"
             : ".tif";
    }
}

internal sealed class RafFormat : PhotoFormat
{
    public override string Name => "TIFF / RAW";
    public override long MaxLength => 256L << 20;
    public override bool Matches(ReadOnlySpan<byte> h) => h[..16].SequenceEqual("FUJIFILMCCD-RAW "u8);

    public override PhotoMeasure Measure(SourceReader r)
    {
        // Offsets 84-107: offset/length pairs of the embedded parts; the furthest one ends the file.
        var directory = new byte[132];
        if (!r.TryRead(directory)) return null;
        long end = 0;
        for (int pair = 84; pair < 108; pair += 8)
        {
            long offset = BinaryPrimitives.ReadUInt32BigEndian(directory.AsSpan(pair));
            long length = BinaryPrimitives.ReadUInt32BigEndian(directory.AsSpan(pair + 4));
            if (length == 0) continue;
            // A part cannot start inside the 84-byte header or reach past the readable range.
            if (offset < 84 || offset + length > r.Limit - r.Start) return null;
            end = Math.Max(end, offset + length);
        }
        // Dimensions stay 0 because RAF holds no TIFF directory to read them from.
        return end > 132 ? new PhotoMeasure(end, ".raf", 0, 0, null, 0) : null;
    }
}
