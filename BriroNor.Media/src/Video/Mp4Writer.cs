/*
 * Writes a new MP4 file from sample tables that point into a source file. Each track's samples are
 * grouped into fixed-size chunks, and the chunks of all tracks are interleaved by start time. The
 * writer works out each chunk's position inside mdat, then builds moov twice: first to learn its
 * length, then with absolute chunk offsets. The output is ftyp, moov, the mdat header, and the
 * sample bytes copied from the source in chunk order. Cancellation and progress are checked every
 * 256 chunks, and the method returns the final file length.
 */
using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace BriroNor.Media.Video;

public static class Mp4Writer
{
    public static long Write(SafeFileHandle source, Mp4Movie movie, IReadOnlyList<Mp4Track> tracks,
        byte[] ftypBox, string outputPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Empty tracks are dropped here, so later code can assume every track has at least one
        // sample, as Stsz does with Samples[0].
        tracks = tracks.Where(t => t.Samples.Count > 0).ToList();
        if (tracks.Count == 0)
            throw new InvalidDataException("No playable frames were found.");

        var chunks = new List<(int Track, int First, int Count, double Start)>();
        for (var ti = 0; ti < tracks.Count; ti++)
        {
            long elapsed = 0;
            var samples = tracks[ti].Samples;
            var perChunk = Math.Max(1, tracks[ti].SamplesPerChunk);
            for (var i = 0; i < samples.Count; i += perChunk)
            {
                var count = Math.Min(perChunk, samples.Count - i);
                // Chunk start is in seconds. Example: timescale 90000, 10 samples per chunk, 3000
                // ticks each; the second chunk starts at 30000/90000 ≈ 0.333 s.
                chunks.Add((ti, i, count, (double)elapsed / tracks[ti].Timescale));
                for (var k = 0; k < count; k++)
                    elapsed += samples[i + k].Duration;
            }
        }
        // Ties on start time are broken by track index, so the interleaving order is
        // deterministic.
        chunks.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : a.Track.CompareTo(b.Track));

        var mdatBytes = tracks.Sum(t => t.Samples.Sum(s => (long)s.Size));
        // The 16 bytes allow for the large header; above 32 bits, mdat uses size field 1 followed
        // by a 64-bit size.
        var mdatLargeSize = mdatBytes + 16 > uint.MaxValue;
        var mdatHeaderSize = mdatLargeSize ? 16 : 8;
        // moov sits before mdat and its size is not known yet, so a 16 MiB allowance for it
        // decides whether chunk offsets need 64-bit co64 entries.
        var needCo64 = ftypBox.Length + mdatBytes + 16 * 1024 * 1024L > uint.MaxValue;

        // One slot per chunk, by ceiling division: 25 samples at 10 per chunk need 3 slots.
        var offsets = tracks.Select(t => new long[(t.Samples.Count + Math.Max(1, t.SamplesPerChunk) - 1) / Math.Max(1, t.SamplesPerChunk)]).ToArray();
        long position = 0;
        foreach (var (track, first, count, _) in chunks)
        {
            // Offsets are relative to the start of the mdat payload; first / perChunk is the
            // chunk's index within its track.
            offsets[track][first / Math.Max(1, tracks[track].SamplesPerChunk)] = position;
            for (var i = 0; i < count; i++)
                position += tracks[track].Samples[first + i].Size;
        }

        // Chunk offset entries have a fixed width set by needCo64, so the moov built with base 0
        // has the same length as the final one, which gives the real base offset.
        var placeholder = BuildMoov(movie, tracks, offsets, 0, needCo64);
        var moov = BuildMoov(movie, tracks, offsets, ftypBox.Length + placeholder.Length + mdatHeaderSize, needCo64);

        // CreateNew makes the write fail if the output file already exists.
        using var destination = new FileStream(outputPath, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, bufferSize: 1 << 20);
        destination.Write(ftypBox);
        destination.Write(moov);

        var header = new byte[mdatHeaderSize];
        if (mdatLargeSize)
        {
            BinaryPrimitives.WriteUInt32BigEndian(header, 1);
            "mdat"u8.CopyTo(header.AsSpan(4));
            BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(8), (ulong)(mdatBytes + 16));
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(mdatBytes + 8));
            "mdat"u8.CopyTo(header.AsSpan(4));
        }
        destination.Write(header);

        var buffer = new byte[4 << 20];
        long copiedTotal = 0;
        var ticks = 0;
        foreach (var (track, first, count, _) in chunks)
        {
            if ((++ticks & 0xFF) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report((double)copiedTotal / Math.Max(1, mdatBytes));
            }

            for (var i = 0; i < count; i++)
            {
                var sample = tracks[track].Samples[first + i];
                // The buffer only grows, to fit the largest sample seen so far.
                if (sample.Size > buffer.Length)
                    buffer = new byte[sample.Size];

                // A short read means the sample table points past the source data, so the write
                // stops.
                if (RandomAccess.Read(source, buffer.AsSpan(0, sample.Size), sample.Offset) != sample.Size)
                    throw new IOException("The video file could not be read at a frame's position.");

                destination.Write(buffer, 0, sample.Size);
                copiedTotal += sample.Size;
            }
        }

        progress?.Report(1);
        return destination.Length;
    }

    private static byte[] BuildMoov(Mp4Movie movie, IReadOnlyList<Mp4Track> tracks,
        long[][] offsets, long baseOffset, bool co64)
    {
        // The movie duration is the longest track duration converted to the movie timescale. The
        // duration field sits at byte 24 for a version 1 mvhd and at byte 16 for version 0,
        // counting from the version byte.
        var movieDuration = tracks.Max(t => ToMovieTime(t.MediaDuration, t, movie));
        var parts = new List<byte[]>
        {
            Mp4Boxes.Box("mvhd", [WithDuration(movie.Mvhd, movieDuration, movie.Mvhd[0] == 1 ? 24 : 16)])
        };

        for (var ti = 0; ti < tracks.Count; ti++)
            parts.Add(BuildTrak(movie, tracks[ti], offsets[ti], baseOffset, co64));

        if (movie.UdtaBox is not null)
            parts.Add(movie.UdtaBox);

        return Mp4Boxes.Box("moov", [.. parts]);
    }

    /// <summary>
    /// Example: 180000 media ticks at timescale 90000 with a movie timescale of 1000 give 2000.
    /// </summary>
    private static long ToMovieTime(long mediaTime, Mp4Track t, Mp4Movie m) =>
        (long)(mediaTime * (double)m.Timescale / t.Timescale);

    private static byte[] BuildTrak(Mp4Movie movie, Mp4Track t, long[] offsets, long baseOffset, bool co64)
    {
        var movieDuration = ToMovieTime(t.MediaDuration, t, movie);
        // In tkhd the duration follows the track ID and a reserved word, at byte 28 for version 1
        // or 20 for version 0.
        var tkhd = WithDuration(t.Tkhd, movieDuration, t.Tkhd[0] == 1 ? 28 : 20);
        tkhd[3] |= 0x3;                               // track enabled + in movie

        var trak = new List<byte[]> { Mp4Boxes.Box("tkhd", [tkhd]) };
        var edts = EditList(t, movie, movieDuration);
        if (edts is not null)
            trak.Add(edts);

        // Ctts and Stss return empty arrays when they are not needed, and this filter leaves those
        // boxes out.
        var stbl = Mp4Boxes.Box("stbl", new[]
        {
            Mp4Boxes.Box("stsd", [t.Stsd]), Stts(t), Ctts(t), Stss(t), Stsc(t), Stsz(t),
            ChunkOffsets(offsets, baseOffset, co64)
        }.Where(b => b.Length > 0).ToArray());

        // Without a stored dinf, a single dref entry with flags 1 marks the media as stored in
        // this same file.
        var dinf = t.DinfBox ?? Mp4Boxes.Box("dinf",
            [Mp4Boxes.FullBox("dref", 0, 0, [U32(1), Mp4Boxes.FullBox("url ", 0, 1)])]);
        var minf = Mp4Boxes.Box("minf", [t.MediaHeaderBox, dinf, stbl]);
        var mdia = Mp4Boxes.Box("mdia",
        [
            Mp4Boxes.Box("mdhd", [WithDuration(t.Mdhd, t.MediaDuration, t.Mdhd[0] == 1 ? 24 : 16)]),
            t.HdlrBox, minf
        ]);
        trak.Add(mdia);

        return Mp4Boxes.Box("trak", [.. trak]);
    }

    /// <summary>
    /// Works on a clone so the stored header is not changed. Version 0 headers clamp the duration
    /// to the 32-bit maximum.
    /// </summary>
    private static byte[] WithDuration(byte[] header, long duration, int at)
    {
        var box = (byte[])header.Clone();
        if (header[0] == 1)
            BinaryPrimitives.WriteUInt64BigEndian(box.AsSpan(at), (ulong)duration);
        else
            BinaryPrimitives.WriteUInt32BigEndian(box.AsSpan(at), (uint)Math.Min(duration, uint.MaxValue));
        return box;
    }

    private static byte[]? EditList(Mp4Track t, Mp4Movie movie, long movieDuration)
    {
        // The stored entry is prefixed by the elst version byte; the rest is one entry, with
        // segment duration first and media time after it.
        if (t.ElstEntry is not { } original)
            return null;

        var v1 = original[0] == 1;
        var entry = original[1..];
        var mediaTime = v1 ? BinaryPrimitives.ReadInt64BigEndian(entry.AsSpan(8)) : BinaryPrimitives.ReadInt32BigEndian(entry.AsSpan(4));
        // A negative media time marks an empty edit, and no edit list is written for it.
        if (mediaTime < 0)
            return null;

        // Only the segment duration is replaced, with the track's movie-time duration; media time
        // and rate are kept.
        var copy = (byte[])entry.Clone();
        if (v1)
            BinaryPrimitives.WriteUInt64BigEndian(copy, (ulong)movieDuration);
        else
            BinaryPrimitives.WriteUInt32BigEndian(copy, (uint)Math.Min(movieDuration, uint.MaxValue));

        return Mp4Boxes.Box("edts", Mp4Boxes.FullBox("elst", original[0], 0, U32(1), copy));
    }

    /// <summary>
    /// Run-length encodes durations: 3000, 3000, 3003 become runs (2, 3000) and (1, 3003).
    /// </summary>
    private static byte[] Stts(Mp4Track t)
    {
        var runs = new List<(uint Count, uint Delta)>();
        foreach (var sample in t.Samples)
        {
            if (runs.Count > 0 && runs[^1].Delta == sample.Duration)
                runs[^1] = (runs[^1].Count + 1, sample.Duration);
            else
                runs.Add((1, sample.Duration));
        }

        return Mp4Boxes.FullBox("stts", 0, 0,
            [.. new[] { U32((uint)runs.Count) }.Concat(runs.SelectMany(r => new[] { U32(r.Count), U32(r.Delta) }))]);
    }

    private static byte[] Ctts(Mp4Track t)
    {
        if (t.Samples.All(s => s.CompositionOffset == 0))
            return [];

        var runs = new List<(uint Count, int Offset)>();
        foreach (var sample in t.Samples)
        {
            if (runs.Count > 0 && runs[^1].Offset == sample.CompositionOffset)
                runs[^1] = (runs[^1].Count + 1, sample.CompositionOffset);
            else
                runs.Add((1, sample.CompositionOffset));
        }

        // Version 1 is used when any offset is negative; negative offsets are stored as their
        // two's-complement uint bits.
        var signed = runs.Any(r => r.Offset < 0);
        return Mp4Boxes.FullBox("ctts", (byte)(signed ? 1 : 0), 0,
            [.. new[] { U32((uint)runs.Count) }.Concat(runs.SelectMany(r => new[] { U32(r.Count), U32((uint)r.Offset) }))]);
    }

    private static byte[] Stss(Mp4Track t)
    {
        // The box is omitted when every sample is sync, since its absence means all samples are
        // sync; sample numbers in it are 1-based.
        if (t.Samples.All(s => s.IsSync))
            return [];

        var sync = t.Samples
            .Select((s, i) => (s, i))
            .Where(x => x.s.IsSync)
            .Select(x => U32((uint)(x.i + 1)))
            .ToList();

        return Mp4Boxes.FullBox("stss", 0, 0, [U32((uint)sync.Count), .. sync]);
    }

    private static byte[] Stsc(Mp4Track t)
    {
        var perChunk = Math.Max(1, t.SamplesPerChunk);
        // Example: 25 samples at 10 per chunk give 3 chunks, the last holding 5, so the entries
        // are (1, 10, 1) and (3, 5, 1). With 20 samples a single entry (1, 10, 1) covers all. With
        // 5 samples there is one chunk, written as (1, 5, 1). The sample description index is
        // always 1.
        var chunkCount = (t.Samples.Count + perChunk - 1) / perChunk;
        var lastCount = t.Samples.Count - (chunkCount - 1) * perChunk;

        var entries = new List<byte[]> { U32(1), U32((uint)perChunk), U32(1) };
        if (lastCount != perChunk && chunkCount > 1)
        {
            entries.Add(U32((uint)chunkCount));
            entries.Add(U32((uint)lastCount));
            entries.Add(U32(1));
        }
        else if (chunkCount == 1)
            entries = [U32(1), U32((uint)lastCount), U32(1)];

        return Mp4Boxes.FullBox("stsc", 0, 0, [U32((uint)entries.Count / 3), .. entries]);
    }

    private static byte[] Stsz(Mp4Track t)
    {
        var first = t.Samples[0].Size;
        // Equal sizes are written as one default size with no table. Otherwise the first 4 payload
        // bytes stay zero as the default size, and a per-sample table follows.
        if (t.Samples.All(s => s.Size == first))
            return Mp4Boxes.FullBox("stsz", 0, 0, [U32((uint)first), U32((uint)t.Samples.Count)]);

        var payload = new byte[8 + t.Samples.Count * 4];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4), (uint)t.Samples.Count);
        for (var i = 0; i < t.Samples.Count; i++)
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(8 + i * 4), (uint)t.Samples[i].Size);

        return Mp4Boxes.FullBox("stsz", 0, 0, [payload]);
    }

    private static byte[] ChunkOffsets(long[] offsets, long baseOffset, bool co64)
    {
        var entry = co64 ? 8 : 4;
        var payload = new byte[4 + offsets.Length * entry];
        BinaryPrimitives.WriteUInt32BigEndian(payload, (uint)offsets.Length);

        for (var i = 0; i < offsets.Length; i++)
        {
            if (co64)
                BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(4 + i * 8), (ulong)(baseOffset + offsets[i]));
            else
                BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4 + i * 4), (uint)(baseOffset + offsets[i]));
        }

        return Mp4Boxes.FullBox(co64 ? "co64" : "stco", 0, 0, [payload]);
    }

    /// <summary>
    /// Big-endian 4-byte encoding used for every table field built here.
    /// </summary>
    private static byte[] U32(uint v)
    {
        var buffer = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, v);
        return buffer;
    }
}
