using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace BriroNor.Media.Video;

/// <summary>
/// A moov box read into its header and tracks: the index that says where every sample of the
/// file lies, and everything the writer needs to put the same index back.
/// </summary>
public sealed class Mp4Movie
{
    public uint Timescale { get; init; }

    /// <summary>The mvhd box's content, version first.</summary>
    public byte[] Mvhd { get; init; } = [];

    /// <summary>The whole udta box, kept so the recorder's own metadata survives.</summary>
    public byte[]? UdtaBox { get; init; }

    public IReadOnlyList<Mp4Track> Tracks { get; init; } = [];

    /// <summary>Reads a moov box's content, or returns <c>null</c> when it has no mvhd.</summary>
    public static Mp4Movie? Parse(byte[] moov)
    {
        var children = Mp4Boxes.Children(moov);
        var mvhd = children.FirstOrDefault(c => c.Box.Type == "mvhd").Content;
        if (mvhd is null || mvhd.Length < 24)
            return null;
        return new Mp4Movie
        {
            Mvhd = mvhd,
            Timescale = U32(mvhd, mvhd[0] == 1 ? 20 : 12),
            UdtaBox = WholeBox(moov, children, "udta"),
            Tracks = children.Where(c => c.Box.Type == "trak").Select(c => ParseTrack(c.Content)).ToList(),
        };
    }

    private static Mp4Track ParseTrack(byte[] trak)
    {
        var tkhd = Mp4Boxes.Child(trak, "tkhd") ?? [];
        var mdia = Mp4Boxes.Child(trak, "mdia") ?? [];
        var mdhd = Mp4Boxes.Child(mdia, "mdhd") ?? [];
        var hdlr = Mp4Boxes.Child(mdia, "hdlr") ?? [];
        var minf = Mp4Boxes.Child(mdia, "minf") ?? [];
        var minfChildren = Mp4Boxes.Children(minf);
        var stbl = Mp4Boxes.Child(minf, "stbl") ?? [];
        var stsd = Mp4Boxes.Child(stbl, "stsd") ?? [];
        var v1 = tkhd.Length > 0 && tkhd[0] == 1;
        return new Mp4Track
        {
            Tkhd = tkhd,
            TrackId = tkhd.Length >= 24 ? U32(tkhd, v1 ? 20 : 12) : 0,
            // Width and height close the tkhd in 16.16 fixed point, whichever its version.
            Width = tkhd.Length >= 84 ? (int)(U32(tkhd, tkhd.Length - 8) >> 16) : 0,
            Height = tkhd.Length >= 84 ? (int)(U32(tkhd, tkhd.Length - 4) >> 16) : 0,
            Mdhd = mdhd,
            Timescale = mdhd.Length >= 24 ? U32(mdhd, mdhd[0] == 1 ? 20 : 12) : 0,
            HdlrBox = WholeBox(mdia, Mp4Boxes.Children(mdia), "hdlr") ?? [],
            Handler = hdlr.Length >= 12 ? System.Text.Encoding.Latin1.GetString(hdlr, 8, 4) : "",
            // The media header is the child whose name ends in "hd": vmhd, smhd, hmhd, nmhd, gmhd.
            MediaHeaderBox = WholeBox(minf, minfChildren, minfChildren.Select(c => c.Box.Type).FirstOrDefault(t => t.EndsWith("hd")) ?? "") ?? [],
            DinfBox = WholeBox(minf, minfChildren, "dinf") ?? [],
            Stsd = stsd,
            Codec = stsd.Length >= 16 ? System.Text.Encoding.Latin1.GetString(stsd, 12, 4) : "",
            ElstEntry = FirstEdit(Mp4Boxes.Path(trak, "edts/elst")),
            SamplesPerChunk = Mp4Boxes.Child(stbl, "stsc") is { Length: >= 20 } stsc ? (int)U32(stsc, 12) : 1,
            Samples = ReadSamples(stbl),
        };
    }

    /// <summary>The elst's version byte followed by its first entry, or <c>null</c> without one.</summary>
    private static byte[]? FirstEdit(byte[]? elst)
    {
        if (elst is null || elst.Length < 8 || U32(elst, 4) == 0)
            return null;
        var size = elst[0] == 1 ? 20 : 12;
        return elst.Length < 8 + size ? null : [elst[0], .. elst.AsSpan(8, size)];
    }

    /// <summary>
    /// The samples the sample table describes: sizes from stsz, placed chunk by chunk (stco or
    /// co64, with stsc saying how many samples each chunk holds), timed by stts and ctts.
    /// </summary>
    private static List<Mp4Sample> ReadSamples(byte[] stbl)
    {
        var stsz = Mp4Boxes.Child(stbl, "stsz");
        if (stsz is null || stsz.Length < 12)
            return [];
        var fixedSize = U32(stsz, 4);
        var count = (int)Math.Min(U32(stsz, 8), fixedSize == 0 ? (uint)(stsz.Length - 12) / 4 : int.MaxValue);
        var samples = new List<Mp4Sample>();

        var stsc = Table(Mp4Boxes.Child(stbl, "stsc"), 12);
        var co64 = Mp4Boxes.Child(stbl, "co64");
        var chunks = co64 is not null ? Table(co64, 8) : Table(Mp4Boxes.Child(stbl, "stco"), 4);
        for (int chunk = 0, entry = 0; chunk < chunks.Count && samples.Count < count; chunk++)
        {
            // stsc numbers chunks from 1; an entry holds until the next one's first chunk.
            while (entry + 1 < stsc.Count && U32(stsc[entry + 1], 0) <= chunk + 1)
                entry++;
            long offset = co64 is not null ? (long)BinaryPrimitives.ReadUInt64BigEndian(chunks[chunk]) : U32(chunks[chunk], 0);
            var perChunk = stsc.Count > 0 ? U32(stsc[entry], 4) : 1;
            for (var k = 0; k < perChunk && samples.Count < count; k++)
            {
                var size = (int)(fixedSize != 0 ? fixedSize : U32(stsz, 12 + samples.Count * 4));
                samples.Add(new Mp4Sample { Offset = offset, Size = size, IsSync = true });
                offset += size;
            }
        }

        var all = CollectionsMarshal.AsSpan(samples);
        var i = 0;
        foreach (var run in Table(Mp4Boxes.Child(stbl, "stts"), 8))
            for (var n = U32(run, 0); n > 0 && i < all.Length; n--)
                all[i++].Duration = U32(run, 4);
        i = 0;
        // Read as signed, as version 1 means; version 0 offsets are unsigned but never come near 2^31.
        foreach (var run in Table(Mp4Boxes.Child(stbl, "ctts"), 8))
            for (var n = U32(run, 0); n > 0 && i < all.Length; n--)
                all[i++].CompositionOffset = BinaryPrimitives.ReadInt32BigEndian(run.AsSpan(4));
        // Without stss every sample is a sync sample; with it, only the ones it names.
        if (Mp4Boxes.Child(stbl, "stss") is { } stss)
        {
            for (var k = 0; k < all.Length; k++)
                all[k].IsSync = false;
            foreach (var number in Table(stss, 4))
                if (U32(number, 0) is > 0 and var n && n <= all.Length)
                    all[(int)n - 1].IsSync = true;
        }
        return samples;
    }

    /// <summary>The entries of a full box that holds an entry count and then a table.</summary>
    private static List<byte[]> Table(byte[]? box, int entrySize)
    {
        var entries = new List<byte[]>();
        if (box is null || box.Length < 8)
            return entries;
        var count = U32(box, 4);
        for (var at = 8; entries.Count < count && at + entrySize <= box.Length; at += entrySize)
            entries.Add(box[at..(at + entrySize)]);
        return entries;
    }

    /// <summary>The first child of this type with its header, as the writer puts it back.</summary>
    private static byte[]? WholeBox(byte[] content, List<(Mp4Box Box, byte[] Content)> children, string type) =>
        children.FirstOrDefault(c => c.Box.Type == type) is { Content: not null } c
            ? content[(int)c.Box.Offset..(int)c.Box.End] : null;

    private static uint U32(byte[] data, int at) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
}
