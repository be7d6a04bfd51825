namespace BriroNor.Media.Video;

using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>An MP4 box header: four-byte type, where it sits, and where it ends.</summary>
public readonly record struct Mp4Box(string Type, long Offset, long HeaderSize, long Size)
{
    /// <summary>The offset of the content, which follows the header.</summary>
    public long ContentOffset => Offset + HeaderSize;

    /// <summary>The size of the content, not counting the header.</summary>
    public long ContentSize => Size - HeaderSize;

    /// <summary>The offset just past this box.</summary>
    public long End => Offset + Size;
}

/// <summary>Walking MP4's boxes — the boundaries the video carving extends between.</summary>
public static class Mp4Boxes
{
    /// <summary>The box types that begin a file: what verification looks for.</summary>
    public static readonly HashSet<string> TopLevel = ["ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "pdin", "moof", "mfra", "meta", "styp", "sidx", "PICT", "junk"];

    /// <summary>The header of the box at this offset, or <c>null</c> if what is there is not a plausible box.</summary>
    public static Mp4Box? ReadHeader(SafeFileHandle file, long offset, long limit)
    {
        if (offset + 8 > limit)
            return null;
        Span<byte> header = stackalloc byte[16];
        var read = RandomAccess.Read(file, header, offset);
        // Fewer than eight bytes back means the file ended early; Parse only gets the bytes
        // actually read, so a short read cannot pass for a large header.
        return read < 8 ? null : Parse(header[..read], offset, limit);
    }

    /// <summary>The header of the box at this offset within a buffer.</summary>
    public static Mp4Box? ReadHeader(ReadOnlySpan<byte> data, long offset, long baseOffset = 0)
    {
        if (offset < 0 || offset + 8 > data.Length)
            return null;
        // The limit handed to Parse is the end of the buffer in the same coordinates as the
        // offset, so for a buffer taken at 1000 with 200 bytes, a box at 40 may end no later than
        // 1200.
        return Parse(data.Slice((int)offset, (int)Math.Min(16, data.Length - offset)), offset + baseOffset, data.Length + baseOffset);
    }

    /// <summary>
    /// The headers of the boxes inside a box's content. A moov is mostly inside other
    /// boxes, and reading the nested one is how the file's own table of contents yields
    /// the track geometry — there is no other place that holds these numbers.
    /// </summary>
    public static List<(Mp4Box Box, byte[] Content)> Children(ReadOnlySpan<byte> content, int skip = 0)
    {
        var boxes = new List<(Mp4Box, byte[])>();
        // The skip steps over bytes that come before the children, such as a version-and-flags
        // header.
        long position = skip;
        while (position + 8 <= content.Length)
        {
            var child = ReadHeader(content, position);
            if (child is null)
                break;
            var box = child.Value;
            // A box whose size disagrees with what holds it comes back with a size of -1.
            if (box.Size <= 0)
                break;
            // The end check in Parse used this buffer's length, so the slice stays inside it;
            // positive sizes also mean each step moves forward and the loop ends.
            boxes.Add((box, content.Slice((int)box.ContentOffset, (int)box.ContentSize).ToArray()));
            position = box.End;
        }
        return boxes;
    }

    /// <summary>The content of the first child of this type.</summary>
    public static byte[]? Child(ReadOnlySpan<byte> content, string type, int skip = 0) =>
        Children(content, skip).FirstOrDefault(c => c.Box.Type == type).Content;

    /// <summary>The content of a box reached by four-character names: "trak/mdia/minf".</summary>
    public static byte[]? Path(byte[] content, string path)
    {
        byte[]? current = content;
        foreach (var type in path.Split('/'))
        {
            if (current is null)
                return null;
            // A missing name at any level turns the rest of the path into null rather than an
            // error.
            current = Child(current, type);
        }
        return current;
    }

    /// <summary>A box made from its type and its content's parts.</summary>
    public static byte[] Box(string type, params byte[][] parts)
    {
        // The size is added up as a long, but the array, the offsets and the size field are
        // limited to what an int and a 32-bit header can hold.
        var total = 8 + parts.Sum(p => (long)p.Length);
        var box = new byte[total];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)total);
        Encoding.Latin1.GetBytes(type).CopyTo(box, 4);
        var at = 8;
        foreach (var part in parts)
        {
            part.CopyTo(box, at);
            at += part.Length;
        }
        return box;
    }

    /// <summary>A box with its version-and-flags header in its content, which most are.</summary>
    public static byte[] FullBox(string type, byte version, uint flags, params byte[][] parts)
    {
        var header = new byte[4];
        // The version takes the top byte and the flags the low 24 bits: version 1 with flags 3
        // writes 0x01000003.
        BinaryPrimitives.WriteUInt32BigEndian(header, ((uint)version << 24) | (flags & 0xFFFFFF));
        // The four-byte header becomes the first part of the content, ahead of the given parts.
        return Box(type, new[] { header }.Concat(parts).ToArray());
    }

    private static Mp4Box? Parse(ReadOnlySpan<byte> h, long offset, long limit)
    {
        long size = BinaryPrimitives.ReadUInt32BigEndian(h);
        var type = Encoding.Latin1.GetString(h.Slice(4, 4));
        // A type is four printable characters. What is here when a box header is not is
        // four bytes of something else, and a moov of that size would be accepted.
        if (type.Any(c => c is < (char)0x20 or > (char)0x7E))
            return null;
        long headerSize = 8;
        // A size field of 1 means the real size is the eight bytes after the type, making a
        // sixteen-byte header; a read that returned fewer than sixteen bytes cannot hold it.
        if (size == 1)
        {
            if (h.Length < 16)
                return null;
            // A 64-bit size above long.MaxValue turns negative in this cast, and then fails the
            // check below like any other size that is too small.
            size = (long)BinaryPrimitives.ReadUInt64BigEndian(h[8..]);
            headerSize = 16;
        }
        else if (size == 0)
        {
            // A box that runs to the end of whatever holds it.
            size = limit - offset;
        }
        // A size of -1 rather than null keeps the type and offset, so a caller can still see which
        // box starts here; Children stops at it instead of slicing past the buffer.
        if (size < headerSize || size > limit - offset)
            // A size that disagrees with the file is how a recorder prints a length it
            // overflowed, and the boundary found by scanning is what decides.
            return new Mp4Box(type, offset, headerSize, -1);
        return new Mp4Box(type, offset, headerSize, size);
    }
}

/// <summary>
/// A track: what its boxes say about how to read its samples, with the raw boxes kept
/// so that the carved file keeps its tracks exactly as the recorder wrote them.
/// </summary>
public sealed record Mp4Track
{
    public uint TrackId { get; init; }

    /// <summary>vide, soun, or one of the recorder's own.</summary>
    public string Handler { get; init; } = "";
    public uint Timescale { get; init; }

    /// <summary>avc1, hvc1, mp4a — what the decoder is configured with at the start of the file.</summary>
    public string Codec { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>The tkhd box's content, version first.</summary>
    public byte[] Tkhd { get; init; } = [];
    public byte[] Mdhd { get; init; } = [];
    public byte[] HdlrBox { get; init; } = [];
    public byte[] MediaHeaderBox { get; init; } = [];
    public byte[] DinfBox { get; init; } = [];

    /// <summary>The sample description box, which is what makes a track decodable.</summary>
    public byte[] Stsd { get; init; } = [];

    public byte[]? ElstEntry { get; init; }

    /// <summary>The samples, in order.</summary>
    public List<Mp4Sample> Samples { get; set; } = [];

    /// <summary>How many samples each chunk of the track holds.</summary>
    public int SamplesPerChunk { get; init; } = 1;

    public bool IsVideo => Handler == "vide";
    public bool IsAudio => Handler == "soun";

    /// <summary>The duration in timescale units.</summary>
    public long MediaDuration => Samples.Sum(s => s.Duration);

    public string Kind => IsVideo ? "Video" : IsAudio ? "Sound" : Handler;
}
