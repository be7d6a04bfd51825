using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BriroNor.Media.Video;

/// <summary>
/// Repairs video recordings (MP4, MOV, 3GP...) in one of two ways:
///
/// 1. A video cut short still has its index, but the index describes more
///    data than the file holds. The part that is there is indexed again and
///    rewritten as a file in its own right.
///
/// 2. A video whose index is missing is rebuilt from the frames themselves.
///    The codec settings and frame rate are taken from a video from the same
///    camera (the reference), and every frame found is timed anew.
///
/// The output is always written with fresh offsets. The frames themselves
/// are copied bit for bit; no frame is re-encoded.
/// </summary>
public static class VideoRepairer
{
    public static readonly string[] Extensions = new[] { ".mp4", ".mov", ".m4v", ".3gp", ".3g2", ".mqv" };

    /// <summary>Reads a video's index if it is there.</summary>
    public static VideoDiagnosis Inspect(string path)
    {
        using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Inspect(file, path);
    }

    private static VideoDiagnosis Inspect(SafeFileHandle file, string path)
    {
        long length = RandomAccess.GetLength(file);
        byte[]? ftyp = null, moov = null;
        long mdatOffset = -1, mdatEnd = -1;

        long pos = 0;
        while (pos + 8 <= length)
        {
            Mp4Box? box = Mp4Boxes.ReadHeader(file, pos, length);
            // A header that cannot be read, or whose type is not a known top-level box, means the
            // box chain is broken here; walking on by size would only land on more garbage.
            if (box is not { } b || !Mp4Boxes.TopLevel.Contains(b.Type))
            {
                // A damaged structure. Try to find the index further on.
                long resume = FindBox(file, pos + 1, length, "moov");
                if (resume < 0)
                    break;
                pos = resume;
                continue;
            }
            if (b.Type == "mdat")
            {
                mdatOffset = b.ContentOffset;
                // A box whose size field reaches the end of the file is reported with a negative
                // Size; its data then runs to the end of the file.
                mdatEnd = b.Size > 0 ? b.End : length;
                if (b.Size < 0)
                    break;           // mdat runs to the end of the file
            }
            else if (b.Size < 0)
                break;
            else if (b.Type == "ftyp" && b.Size <= 4096)
                ftyp = Read(file, b.Offset, (int)b.Size);
            else if (b.Type == "moov" && b.Size <= 512 * 1024 * 1024)
                moov = Read(file, b.ContentOffset, (int)b.ContentSize);

            pos = b.End;
        }

        Mp4Movie? movie = moov is null ? null : Mp4Movie.Parse(moov);
        if (movie is not null && movie.Tracks.Any(t => t.Samples.Count > 0))
        {
            var summaries = movie.Tracks.Where(t => t.Samples.Count > 0)
                .Select(t => Summarize(t, length)).ToList();
            bool truncated = summaries.Any(s => s.FramesInFile < s.Frames);
            return new VideoDiagnosis
            {
                Path = path, Length = length, FtypBox = ftyp, Movie = movie, Tracks = summaries,
                Problem = truncated ? VideoProblem.Truncated : VideoProblem.None,
                Summary = truncated
                    ? $"The file was cut short: {Percent(summaries)} of the video is still in it. The index will be rebuilt for the part that is there."
                    : "The video's index matches its data. If it still does not play, repairing rebuilds the file cleanly.",
                DataStart = mdatOffset, DataEnd = mdatEnd,
            };
        }

        // With no mdat found but an ftyp present, everything after the ftyp is taken to be frame
        // data. Files of 1024 bytes or less are not treated this way.
        if (mdatOffset < 0 && ftyp is not null && length > 1024)
        {
            mdatOffset = ftyp.Length;
            mdatEnd = length;
        }
        // Under 1024 bytes of data is not enough to rebuild anything from, so the file is reported
        // as not a video.
        if (mdatOffset < 0 || mdatEnd - mdatOffset < 1024)
            return new VideoDiagnosis { Path = path, Length = length, Problem = VideoProblem.NotAVideo, Summary = "No video data was found in this file." };

        return new VideoDiagnosis
        {
            Path = path, Length = length, FtypBox = ftyp,
            Problem = VideoProblem.MissingIndex,
            DataStart = mdatOffset, DataEnd = mdatEnd,
            Summary = "The video's index is missing: the recording was stopped before it was finished (battery, crash or card removed). Choose a video that plays, recorded with the same camera and settings, as a reference.",
        };
    }

    private static TrackSummary Summarize(Mp4Track t, long fileLength)
    {
        int inFile = 0;
        foreach (var s in t.Samples)
        {
            // Samples are counted only until the first one that does not lie wholly inside the
            // file. A valid sample after a bad one is not counted, because the count has to stay a
            // prefix of the track.
            if (s.Size <= 0 || s.Offset < 0 || s.Offset + s.Size > fileLength)
                break;
            inFile++;
        }
        // Math.Max keeps a timescale of zero from dividing by zero.
        double seconds = (double)t.Samples.Take(inFile).Sum(s => s.Duration) / Math.Max(1u, t.Timescale);
        return new TrackSummary(t.Kind, CodecName(t.Codec), t.Samples.Count, inFile, seconds, t.Width, t.Height);
    }

    private static string Percent(IEnumerable<TrackSummary> tracks)
    {
        var video = tracks.FirstOrDefault(t => t.Kind == "Video") ?? tracks.First();
        // Math.Max(1, ...) gives 0% instead of a division by zero for a track with no frames.
        return $"{100.0 * video.FramesInFile / Math.Max(1, video.Frames):0}%";
    }

    public static string CodecName(string fourcc) => fourcc switch
    {
        "avc1" or "avc3" => "H.264",
        "hvc1" or "hev1" => "HEVC (H.265)",
        "mp4a" => "AAC",
        "sowt" or "twos" or "lpcm" or "in24" or "in32" or "ipcm" => "PCM",
        "ap4h" or "apch" or "apcn" or "apcs" or "apco" => "ProRes",
        "mp4v" => "MPEG-4",
        "av01" => "AV1",
        "vp09" => "VP9",
        "ac-3" => "AC-3",
        "alac" => "ALAC",
        "Opus" => "Opus",
        "jpeg" or "mjpa" => "Motion JPEG",
        _ => fourcc.Trim(),
    };

    /// <summary>
    /// Repairs the video and writes the result to outputPath, which must not
    /// exist. referencePath is a video from the same camera and settings that
    /// keeps its index; it is needed only when the original's index is
    /// missing. maxSeconds keeps the track at most that many seconds long,
    /// which is how a bad tail can be left out. progress and ct are reported
    /// and checked while rebuilding, which is what takes long for a recording
    /// that no index describes.
    /// </summary>
    public static VideoRepairResult Repair(string brokenPath, string outputPath, string? referencePath = null,
        IProgress<double>? progress = null, CancellationToken ct = default, double? maxSeconds = null)
    {
        // The check happens before any work so that an existing file is never overwritten. It is
        // also deleted by the catch below only when a later step fails.
        if (File.Exists(outputPath))
            throw new IOException($"'{outputPath}' already exists.");

        using var file = File.OpenHandle(brokenPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var diagnosis = Inspect(file, brokenPath);
        try
        {
            return diagnosis.Problem switch
            {
                VideoProblem.None or VideoProblem.Truncated => RebuildIndex(file, diagnosis, outputPath, progress, ct, maxSeconds),
                VideoProblem.MissingIndex => referencePath is { } r
                    ? RebuildFromReference(file, diagnosis, r, outputPath, progress, ct, maxSeconds)
                    : throw new InvalidOperationException("This video's index is missing; a reference video from the same camera is needed."),
                _ => throw new InvalidDataException(diagnosis.Summary),
            };
        }
        catch
        {
            // A half-written output is not left behind.
            try { File.Delete(outputPath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // The original exception is rethrown after cleanup. Failing to delete the output is
            // ignored, so it never hides the real error.
            throw;
        }
    }

    private static VideoRepairResult RebuildIndex(SafeFileHandle file, VideoDiagnosis d, string outputPath,
        IProgress<double>? progress, CancellationToken ct, double? maxSeconds)
    {
        var tracks = new List<Mp4Track>();
        foreach (var t in d.Movie!.Tracks)
        {
            var samples = new List<Mp4Sample>();
            foreach (var s in t.Samples)
            {
                if (s.Size <= 0 || s.Offset < 0 || s.Offset + s.Size > d.Length)
                    break;
                samples.Add(s);
            }
            // A video track keeps only the frames that complete a whole
            // stretch of presentation order.
            if (t.IsVideo)
                samples = samples.Take(CompleteDisplayPrefix(t.Samples, samples.Count)).ToList();
            tracks.Add(t with { Samples = samples });
        }

        double secondsLeftOut = LimitDuration(tracks, maxSeconds);
        Mp4Writer.Write(file, d.Movie!, tracks, d.FtypBox ?? DefaultFtyp(), outputPath, progress, ct);

        var result = new VideoRepairResult
        {
            OutputPath = outputPath,
            SecondsLeftOut = secondsLeftOut,
            Method = d.Problem == VideoProblem.Truncated ? "Index rebuilt for the part of the video that is in the file" : "File rebuilt",
            Tracks = tracks.Where(t => t.Samples.Count > 0).Select(t => Summarize(t, long.MaxValue)).ToList(),
        };
        foreach (var t in d.Tracks.Where(t => t.FramesInFile < t.Frames))
            result.Warnings.Add($"{t.Kind}: {t.Frames - t.FramesInFile:N0} of {t.Frames:N0} frames were not in the file (cut off) and could not be recovered.");
        return result;
    }

    /// <summary>Keeps every track's samples up to the target duration; returns how many seconds were left out.</summary>
    private static double LimitDuration(List<Mp4Track> tracks, double? maxSeconds)
    {
        if (maxSeconds is not { } max)
            return 0;
        // Only when the longest track goes past max are tracks cut. The value returned is measured
        // against that longest track.
        double longest = tracks.Max(t => (double)t.MediaDuration / Math.Max(1u, t.Timescale));
        if (longest <= max)
            return 0;
        for (int i = 0; i < tracks.Count; i++)
        {
            var t = tracks[i];
            // Example: max = 10 s at a timescale of 90000 gives a limit of 900000 ticks. Samples
            // are kept only while their running total of durations stays at or below that.
            long limit = (long)(max * t.Timescale);
            long time = 0;
            int count = 0;
            while (count < t.Samples.Count && time + t.Samples[count].Duration <= limit)
                time += t.Samples[count++].Duration;
            // A video track must still hold a key frame.
            if (t.IsVideo)
            {
                count = CompleteDisplayPrefix(t.Samples, count);
                // Without a key frame the kept frames cannot be decoded, so samples are dropped
                // until the first sync sample is inside the prefix; that can leave none at all.
                while (count > 0 && !t.Samples.Take(count).Any(s => s.IsSync))
                    count--;
            }
            tracks[i] = t with { Samples = t.Samples.Take(count).ToList() };
        }
        return longest - max;
    }

    /// <summary>
    /// How many samples, in file order, cover the longest whole prefix of
    /// presentation order, using at most the first available samples.
    /// </summary>
    private static int CompleteDisplayPrefix(List<Mp4Sample> all, int available)
    {
        // A prefix of k samples is whole when every presentation end time it holds lies before
        // every end time still outside it. Example: with ends 2,0,1 in file order, k=1 fails
        // because 2 is not below 0, and k=3 is the first whole prefix. When nothing is reordered,
        // or every sample is available, no cut is needed.
        if (available >= all.Count || all.All(s => s.CompositionOffset == 0))
            return available;
        var ends = new long[all.Count];
        long t = 0;
        for (int i = 0; i < all.Count; i++)
        {
            ends[i] = t + all[i].CompositionOffset;
            t += all[i].Duration;
        }
        var suffixMin = new long[all.Count + 1];
        suffixMin[all.Count] = long.MaxValue;
        for (int i = all.Count - 1; i >= 0; i--)
            suffixMin[i] = Math.Min(ends[i], suffixMin[i + 1]);

        long maxSeen = long.MinValue;
        int best = 0;
        for (int k = 1; k <= available; k++)
        {
            maxSeen = Math.Max(maxSeen, ends[k - 1]);
            if (maxSeen < suffixMin[k])
                best = k;
        }
        return best;
    }

    /// <summary>
    /// Rebuilds a video whose index is gone from the frames found in its data,
    /// with the recording settings taken from another video from the same
    /// camera. Nothing is decoded: the frames only need to be located.
    /// </summary>
    private static VideoRepairResult RebuildFromReference(SafeFileHandle file, VideoDiagnosis d, string referencePath,
        string outputPath, IProgress<double>? progress, CancellationToken ct, double? maxSeconds)
    {
        var reference = Inspect(referencePath);
        if (reference.Movie is null)
            throw new InvalidDataException("The reference video has no index either. Choose a video that plays.");
        var refTrack = reference.Movie.Tracks.FirstOrDefault(t => t.IsVideo)
            ?? throw new InvalidDataException("The reference file has no video track.");
        var nal = NalStream.FromTrack(refTrack)
            ?? throw new NotSupportedException("Videos in " + CodecName(refTrack.Codec) + " cannot be rebuilt without an index yet; H.264 and HEVC can.");
        var refAudio = reference.Movie.Tracks.FirstOrDefault(t => t.IsAudio);

        // A PCM frame size of 0 means there is no uncompressed audio, and the gaps between frames
        // are then not read as sound.
        int pcmFrame = refAudio is not null && PcmCodecs.Contains(refAudio.Codec) ? PcmFrameSize(refAudio) : 0;
        uint frameDuration = MostCommon(refTrack.Samples.Select(s => s.Duration));
        if (frameDuration == 0)
            // No reference frames at all: 30 frames per second is the common case,
            // and a wrong rate only changes the playback speed.
            frameDuration = Math.Max(1u, refTrack.Timescale / 30);
        // Only chunk sizes that are a whole number of PCM frames are kept, and at most the four
        // most common, to limit how many positions NextFrame has to try.
        var pcmChunks = pcmFrame > 0 ? ChunkSizes(refAudio!.Samples).Where(c => c % pcmFrame == 0).Distinct().Take(4).ToArray() : Array.Empty<int>();

        var frames = new List<AccessUnit>();
        var pcm = new List<Mp4Sample>();
        long damaged = 0, droppedAudio = 0, keptBytes = 0;
        // The data can be gigabytes long, so it is read window by window; this
        // much is read past each window so that a frame crossing its end is
        // still seen whole.
        int keep = Math.Max(16 * 1024 * 1024, refTrack.Samples.Count > 0 ? refTrack.Samples.Max(s => s.Size) * 4 : 0);
        var window = new byte[64 * 1024 * 1024 + keep];
        long winStart = d.DataStart;
        while (winStart < d.DataEnd)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(0.5 * (winStart - d.DataStart) / Math.Max(1, d.DataEnd - d.DataStart));
            int got = RandomAccess.Read(file, window.AsSpan(0, (int)Math.Min(window.Length, d.DataEnd - winStart)), winStart);
            if (got <= 0)
                break;
            bool eof = winStart + got >= d.DataEnd;
            // Parsing stops at the 64 MB mark unless this is the last window. Bytes past the mark
            // are read again at the start of the next window.
            int end = eof ? got : Math.Min(got, 64 * 1024 * 1024);
            int pos = 0;
            while (pos < end)
            {
                if (nal.ReadFrame(window.AsSpan(0, got), pos, winStart, frames.Count > 0) is { } f)
                {
                    // In this branch f was read leniently, because frames.Count is 0 here.
                    if (frames.Count == 0 && !f.IsKey)
                        // Frames before the first key frame cannot be decoded,
                        // so they are skipped.
                    { damaged += f.Size; pos += f.Size; continue; }
                    if (frames.Count == 0)
                        f = nal.ReadFrame(window.AsSpan(0, got), pos, winStart, commit: true)!.Value;
                    frames.Add(f);
                    keptBytes += f.Size;
                    pos += f.Size;
                }
                else
                {
                    // At the end of the data, a frame that starts cleanly but
                    // was cut off ends the recording; the rest is counted as
                    // damaged.
                    if (eof && nal.StartsCutFrame(window.AsSpan(0, got), pos))
                    {
                        damaged += got - pos;
                        pos = got;
                        break;
                    }
                    int next = NextFrame(nal, window.AsSpan(0, got), pos, winStart, eof, pcmChunks);
                    // No frame was found before the end of the buffer, so the search has to go on
                    // in the next window.
                    if (next >= got && !eof)
                    {
                        if (next - pos <= keep)
                            break;       // keep the rest for the next window
                        damaged += next - pos;  // a gap too long to carry over
                        pos = next;
                        break;
                    }
                    if (eof && next >= got)
                    {
                        // The last window ran out without another frame: a
                        // frame that starts cleanly here was cut off, and what
                        // follows is counted as damaged.
                        if (nal.StartsCutFrame(window.AsSpan(0, got), pos))
                        {
                            damaged += next - pos;
                            pos = next;
                            continue;
                        }
                        // Otherwise a cut-off frame is looked for at every
                        // step of each sound chunk size.
                        foreach (int c in pcmChunks)
                            for (int at = pos + c; at < got; at += c)
                                if (nal.StartsCutFrame(window.AsSpan(0, got), at))
                                {
                                    next = Math.Min(next, at);
                                    break;
                                }
                    }
                    long skip = next - pos;
                    // Bytes before the first frame are never kept as sound; they are counted as
                    // damaged.
                    if (pcmFrame > 0 && frames.Count > 0)
                    {
                        // Between two frames the bytes are taken as
                        // uncompressed sound, in blocks of one audio frame.
                        for (int dpos = 0; dpos + pcmFrame <= skip; dpos += pcmFrame)
                            pcm.Add(new Mp4Sample { Offset = winStart + pos + dpos, Size = pcmFrame, Duration = 1, IsSync = true });
                    }
                    else if (refAudio is not null && frames.Count > 0)
                        droppedAudio += skip;   // compressed: no marker left to look for
                    else
                        damaged += skip;
                    pos = next;
                }
            }
            // If nothing in a whole window moved pos forward, the window is skipped at its 64 MB
            // mark, so the loop cannot keep reading the same place.
            if (pos == 0 && !eof)
                pos = end;       // nothing recognisable in the whole window: give it up
            winStart += pos;
            if (eof)
                break;
        }

        long audioKept = keptBytes + pcm.Sum(p => (long)p.Size) + droppedAudio;
        // At least a tenth of the data must be recognised as frames. At least a quarter must be
        // frames, PCM or compressed audio skipped between frames; otherwise the reference is taken
        // not to match.
        if (frames.Count == 0 || keptBytes < (d.DataEnd - d.DataStart) / 10 || audioKept < (d.DataEnd - d.DataStart) / 4)
            throw new InvalidDataException("The video frames could not be recognised. Choose a reference video recorded with the same camera and the same settings (resolution, frame rate, format).");
        var video = refTrack with
        {
            Samples = ComposeTimes(frames, frameDuration, out int shift),
            ElstEntry = shift > 0 ? Edit(shift) : null,
        };
        var tracks = new List<Mp4Track> { video };
        if (pcmFrame > 0 && pcm.Count > 0)
            tracks.Add(refAudio! with { Samples = pcm, ElstEntry = null, SamplesPerChunk = 1024 });

        double secondsLeftOut = LimitDuration(tracks, maxSeconds);
        var result = new VideoRepairResult
        {
            OutputPath = outputPath,
            Method = "Index rebuilt from the frames found in the file, with the settings of the reference video",
            SecondsLeftOut = secondsLeftOut,
            Tracks = tracks.Select(t => Summarize(t, long.MaxValue)).ToList(),
        };
        if (droppedAudio > 0)
            result.Warnings.Add("The sound (" + CodecName(refAudio!.Codec) + ") could not be rebuilt without an index; the video is saved without sound.");
        if (damaged > 1024 * 1024)
            result.Warnings.Add($"{damaged / (1024 * 1024):N0} MB of damaged data was skipped.");
        Mp4Writer.Write(file, new Mp4Movie { Timescale = reference.Movie.Timescale, Mvhd = reference.Movie.Mvhd },
            tracks, d.FtypBox ?? reference.FtypBox ?? DefaultFtyp(), outputPath,
            progress is null ? null : new Progress<double>(p => progress.Report(0.5 + p / 2)), ct);
        return result;
    }

    /// <summary>
    /// The next place in the data where a frame can be read. With
    /// uncompressed sound, the places one to three sound chunks further on
    /// are tried first; after that the data is searched byte by byte.
    /// </summary>
    private static int NextFrame(NalStream nal, ReadOnlySpan<byte> data, int pos, long baseOffset, bool last, int[] pcmChunks)
    {
        foreach (int c in pcmChunks)
        {
            for (int step = 1; step <= 3; step++)
            {
                int p = pos + step * c;
                if (p >= data.Length)
                    continue;
                // At each chunk step a frame is tried one, two and three chunk sizes further on. A
                // frame found there is accepted at once, before any search byte by byte.
                if (nal.ReadFrame(data, p, baseOffset, commit: false) is { })
                    return p;
            }
        }
        if (pcmChunks.Length == 0)
        {
            int i = pos + 1;
            while (i < data.Length && nal.ReadFrame(data, i, baseOffset, commit: false) is null)
                i++;
            return i;
        }
        // Sound data can look like a frame for a while, so a candidate only
        // counts when the frame behind it reads too.
        for (int i = pos + 1; i < data.Length; i++)
            if (FrameChainStarts(nal, data, i, baseOffset, last))
                return i;
        return data.Length;
    }

    /// <summary>The sizes of the contiguous runs a track's samples are written in, most common first.</summary>
    private static IEnumerable<int> ChunkSizes(List<Mp4Sample> samples)
    {
        var chunks = new List<int>();
        for (int i = 0; i < samples.Count;)
        {
            long s = samples[i].Size;
            int j = i + 1;
            while (j < samples.Count && samples[j].Offset == samples[j - 1].Offset + samples[j - 1].Size)
                s += samples[j++].Size;
            if (s < int.MaxValue)
                chunks.Add((int)s);
            i = j;
        }
        return chunks.GroupBy(s => s).OrderByDescending(g => g.Count()).Select(g => g.Key);
    }

    /// <summary>
    /// Whether a frame can be read at this place and the frame right behind
    /// it reads as its successor too. A frame too close to the end of the data
    /// to check the next one is accepted only in the last window.
    /// </summary>
    private static bool FrameChainStarts(NalStream nal, ReadOnlySpan<byte> data, int at, long baseOffset, bool last)
    {
        if (nal.ReadFrame(data, at, baseOffset, commit: false) is not { } f)
            return false;
        int next = at + f.Size;
        // 64 bytes are kept free at the end so that the next frame's header can be read in full.
        // Without them the check depends on whether this is the last window.
        if (next >= data.Length - 64)
            return last;
        return nal.ReadFrame(data, next, baseOffset, commit: false, previous: f.FrameNum) is not null;
    }

    /// <summary>
    /// Turns frames in file order into samples. Within each group that starts
    /// where the picture order resets, frames are shown in order of their
    /// picture order count; the composition offsets place each frame there,
    /// and shift is how far the presentation is delayed to keep them positive.
    /// </summary>
    private static List<Mp4Sample> ComposeTimes(List<AccessUnit> frames, uint duration, out int shift)
    {
        TrimIncompleteEnd(frames);
        var pos = new int[frames.Count];
        int first = 0;
        for (int i = 1; i <= frames.Count; i++)
        {
            if (i < frames.Count && !frames[i].ResetsOrder)
                continue;
            // The frames are sorted by Poc, with file order used for ties. In each group the
            // frames go back into the slots the group held in file order.
            var order = Enumerable.Range(first, i - first).OrderBy(k => frames[k].Poc).ThenBy(k => k).ToList();
            for (int r = 0; r < order.Count; r++)
                pos[order[r]] = first + r;
            first = i;
        }
        // between is the largest number of places a frame moves forward, from its place in file
        // order to its place in display order. Adding it keeps every composition offset zero or
        // more. Example: display slots 0,2,1 give between 1, and offsets of 1,2,0 frame durations.
        int between = 0;
        for (int i = 0; i < frames.Count; i++)
            between = Math.Max(between, i - pos[i]);
        shift = (int)(between * duration);
        var samples = new List<Mp4Sample>(frames.Count);
        for (int i = 0; i < frames.Count; i++)
            samples.Add(new Mp4Sample
            {
                Offset = frames[i].Offset, Size = frames[i].Size, Duration = duration,
                IsSync = frames[i].IsKey, CompositionOffset = (pos[i] - i + between) * (int)duration,
            });
        return samples;
    }

    /// <summary>
    /// Drops frames from the end of the last group until the picture order
    /// counts left in it have no gap wider than the group's most common step:
    /// a recording that was cut off can end with frames whose neighbours in
    /// display order were never written.
    /// </summary>
    private static void TrimIncompleteEnd(List<AccessUnit> frames)
    {
        int last = frames.FindLastIndex(f => f.ResetsOrder);
        // Groups shorter than three frames have too few steps to estimate a gap from.
        if (last < 0 || frames.Count - last < 3)
            return;
        var sorted = frames.Skip(last).Select(f => f.Poc).OrderBy(p => p).ToList();
        var gaps = sorted.Zip(sorted.Skip(1), (a, b) => b - a).Where(d => d > 0).ToList();
        if (gaps.Count == 0)
            return;
        int gap = gaps.GroupBy(d => d).OrderByDescending(g => g.Count()).First().Key;
        // Frames are dropped one at a time from the end, down to the group's first two, until
        // the POCs left have no step larger than gap; the group's first frame is never dropped. If
        // every frame that can be dropped has been and gaps remain, nothing is removed.
        for (int n = frames.Count; n > last + 1; n--)
        {
            var pocs = frames.Skip(last).Take(n - last).Select(f => f.Poc).OrderBy(p => p).ToList();
            bool even = true;
            for (int k = 1; k < pocs.Count && even; k++)
                even = pocs[k] - pocs[k - 1] <= gap;
            if (even)
            {
                frames.RemoveRange(n, frames.Count - n);
                return;
            }
        }
    }

    private static byte[] Edit(int mediaTime)
    {
        var b = new byte[13];
        // The first five bytes, version, flags and entry count, stay zero; a single edit then
        // starts the media at mediaTime.
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(5), mediaTime);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(9), 0x10000); // media rate 1.0
        return b;
    }

    private static readonly HashSet<string> PcmCodecs = new() { "sowt", "twos", "lpcm", "in24", "in32", "fl32", "fl64", "raw ", "ipcm" };

    /// <summary>Bytes per audio frame of an uncompressed track, from its sample description.</summary>
    private static int PcmFrameSize(Mp4Track t)
    {
        // The eight bytes skipped are assumed to be the stsd version and flags, and its entry
        // count.
        var d = t.Stsd.AsSpan(4 + 4);
        if (d.Length < 36) return 0;
        int version = BinaryPrimitives.ReadUInt16BigEndian(d[16..]);
        int channels = BinaryPrimitives.ReadUInt16BigEndian(d[24..]);
        int bits = BinaryPrimitives.ReadUInt16BigEndian(d[26..]);
        // Sound descriptions of versions 1 and 2 store bytes per frame themselves, and that value
        // is used over channels times bits.
        if (version == 1 && d.Length >= 36 + 16) return (int)BinaryPrimitives.ReadUInt32BigEndian(d[(36 + 8)..]);
        if (version == 2 && d.Length >= 36 + 36) return (int)BinaryPrimitives.ReadUInt32BigEndian(d[(36 + 28)..]);
        int bytes = t.Codec switch { "in24" => 3, "in32" or "fl32" => 4, "fl64" => 8, _ => Math.Max(1, bits / 8) };
        return channels * bytes;
    }

    private static uint MostCommon(IEnumerable<uint> values) =>
        values.GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

    private static byte[] DefaultFtyp() =>
        Mp4Boxes.Box("ftyp", "isom"u8.ToArray(), [0, 0, 2, 0], "isomiso2avc1mp41"u8.ToArray());

    private static byte[] Read(SafeFileHandle file, long offset, int length)
    {
        var buf = new byte[length];
        RandomAccess.Read(file, buf, offset);
        return buf;
    }

    private static long FindBox(SafeFileHandle file, long from, long length, string type)
    {
        byte[] needle = Encoding.Latin1.GetBytes(type);
        var buf = new byte[1 << 20];
        // The search starts no earlier than offset 4, because a box type needs four size bytes in
        // front of it.
        long pos = Math.Max(from, 4);
        while (pos < length)
        {
            int got = RandomAccess.Read(file, buf, pos - 4);
            if (got < 8)
                return -1;
            var window = buf.AsSpan(0, got);
            int at = window[4..].IndexOf(needle);
            while (at >= 0)
            {
                // The window was read from pos - 4, so a match found at index at of window[4..]
                // begins at file offset pos + at, and its box header starts four bytes before
                // that.
                long headerAt = pos + at - 4;
                if (Mp4Boxes.ReadHeader(file, headerAt, length) is { Size: > 0 } b && b.Type == type)
                    return headerAt;
                int next = window[(4 + at + 1)..].IndexOf(needle);
                at = next < 0 ? -1 : at + 1 + next;
            }
            if (got < buf.Length)
                return -1;
            // Consecutive reads overlap by eight bytes, so a type name split across two reads is
            // still found in the next one.
            pos += buf.Length - 8;
        }
        return -1;
    }
}
