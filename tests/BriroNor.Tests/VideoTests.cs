using System.Buffers.Binary;
using System.Text;
using BriroNor.Media.Video;
using Xunit;

namespace BriroNor.Tests;

/// <summary>
/// The videos are made by ffmpeg: three seconds of 320x240 H.264 with B-frames and 8 kHz sound.
/// The noise keeps the frames the larger part of the data, as in a camera's recording.
/// </summary>
public class VideoTests
{
    private readonly string _folder = TestTools.TempFolder();

    private string Make(string name, string sound, string options = "", string pattern = "testsrc", string codec = "libx264")
    {
        var path = Path.Combine(_folder, name);
        TestTools.Run("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", $"{pattern}=size=320x240:rate=25,noise=alls=30:allf=t",
            "-f", "lavfi", "-i", "sine=sample_rate=8000", "-t", "3", "-c:v", codec, "-pix_fmt", "yuv420p", "-c:a", sound,
            .. options.Split(' ', StringSplitOptions.RemoveEmptyEntries), path]);
        return path;
    }

    /// <summary>The file cut to its first bytes, as a recording that was stopped short.</summary>
    private string Cut(string path, int length)
    {
        var cut = Path.Combine(_folder, "cut" + Path.GetExtension(path));
        File.WriteAllBytes(cut, File.ReadAllBytes(path)[..length]);
        return cut;
    }

    /// <summary>The video packets in decode order: times, key flag and a hash of the bytes.</summary>
    private static string[] Packets(string path) =>
        TestTools.Run("ffprobe", "-v", "error", "-select_streams", "v", "-show_data_hash", "MD5",
            "-show_entries", "packet=pts,dts,duration,flags,data_hash", "-of", "csv=p=0", path)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The first stss box, the video's (sound has none): ffprobe takes key frames from the frames
    /// themselves, so only the box shows what a player seeks by.
    /// </summary>
    private static string? SyncTable(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var at = bytes.AsSpan().IndexOf("stss"u8) - 4;
        return at < 0 ? null : Convert.ToHexString(bytes, at, (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(at)));
    }

    /// <summary>Decodes every frame; with these options any error the decoder sees fails the run.</summary>
    private static void Decodes(string path) =>
        TestTools.Run("ffmpeg", "-v", "error", "-xerror", "-err_detect", "explode", "-i", path, "-f", "null", "-");

    /// <summary>
    /// A whole file comes back with the same frames at the same times. The second file has no stss
    /// (every frame is a key frame), no ctts and no edit list, and PCM sound in a MOV.
    /// </summary>
    [Theory]
    [InlineData("whole.mp4", "aac", "")]
    [InlineData("whole.mov", "pcm_s16le", "-g 1 -use_editlist 0")]
    public void WholeVideoIsRebuiltWithTheSameFrames(string name, string sound, string options)
    {
        var video = Make(name, sound, options);
        Assert.Equal(VideoProblem.None, VideoRepairer.Inspect(video).Problem);

        var output = Path.Combine(_folder, "out" + Path.GetExtension(name));
        VideoRepairer.Repair(video, output);
        Assert.Equal(Packets(video), Packets(output));
        Assert.Equal(SyncTable(video), SyncTable(output));
    }

    /// <summary>
    /// A file cut off in its data, with the index in front, keeps the frames that lie wholly before
    /// the cut, less the B-frames at the end that no longer have the frame they are shown before.
    /// </summary>
    [Fact]
    public void CutShortVideoKeepsTheFramesInTheFile()
    {
        var whole = Make("whole.mp4", "aac", "-movflags +faststart");
        var cutAt = (int)(new FileInfo(whole).Length * 6 / 10);
        var cut = Cut(whole, cutAt);
        // ffprobe lists each packet's size and position; the sum is where the packet ends.
        var inFile = TestTools.Run("ffprobe", "-v", "error", "-select_streams", "v", "-show_entries", "packet=pos,size",
            "-of", "csv=p=0", whole).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Count(l => l.Split(',').Sum(long.Parse) <= cutAt);

        var diagnosis = VideoRepairer.Inspect(cut);
        Assert.Equal(VideoProblem.Truncated, diagnosis.Problem);
        Assert.True(diagnosis.CanRepair);
        var track = diagnosis.Tracks.Single(t => t.Kind == "Video");
        Assert.Equal((inFile, 75), (track.FramesInFile, track.Frames));
        Assert.Equal(inFile / 25.0, track.Seconds, 3);
        Assert.Contains($"{100.0 * inFile / 75:0}%", diagnosis.Summary);

        var output = Path.Combine(_folder, "out.mp4");
        VideoRepairer.Repair(cut, output);
        Decodes(output);
        var kept = Packets(output);
        Assert.InRange(kept.Length, inFile - 3, inFile);
        Assert.Equal(Packets(whole)[..kept.Length], kept);
    }

    /// <summary>
    /// A recording stopped before its index was written (moov last, cut off before it) is refused
    /// without a reference, and rebuilt from its frames with one of the same settings. PCM sound
    /// between the frames is kept as a second track; AAC cannot be told apart and is left out.
    /// </summary>
    [Theory]
    [InlineData("mp4", "aac", 1)]
    [InlineData("mov", "pcm_s16le", 2)]
    public void VideoWithoutIndexIsRebuiltFromAReference(string ext, string sound, int tracks)
    {
        var original = Make("original." + ext, sound);
        var reference = Make("reference." + ext, sound, pattern: "testsrc2");
        var broken = Cut(original, File.ReadAllBytes(original).AsSpan().LastIndexOf("moov"u8) - 4 - 3000);
        var output = Path.Combine(_folder, "out." + ext);

        Assert.True(VideoRepairer.Inspect(broken) is { Problem: VideoProblem.MissingIndex, NeedsReference: true, CanRepair: true });
        var refused = Assert.Throws<InvalidOperationException>(() => VideoRepairer.Repair(broken, output));
        Assert.Equal("This video's index is missing; a reference video from the same camera is needed.", refused.Message);
        Assert.False(File.Exists(output));

        var result = VideoRepairer.Repair(broken, output, reference);
        Decodes(output);
        Assert.Equal(tracks, result.Tracks.Count);
        var frames = Packets(output).Select(p => p.Split(',')[^1]).ToArray();
        Assert.InRange(frames.Length, 70, 75);
        Assert.Equal(Packets(original).Select(p => p.Split(',')[^1]).Take(frames.Length), frames);
    }

    /// <summary>
    /// A reference that cannot stand in for the lost index is refused, and no output is left: one
    /// without an index of its own, and one whose frames are of another codec.
    /// </summary>
    [Theory]
    [InlineData(false, "The reference video has no index either.")]
    [InlineData(true, "The video frames could not be recognised.")]
    public void UnfitReferenceIsRefused(bool hevc, string message)
    {
        var original = Make("original.mp4", "aac");
        var broken = Cut(original, File.ReadAllBytes(original).AsSpan().LastIndexOf("moov"u8) - 4);
        var reference = hevc ? Make("hevc.mp4", "aac", "-x265-params log-level=error", codec: "libx265") : broken;
        var output = Path.Combine(_folder, "out.mp4");

        var refused = Assert.Throws<InvalidDataException>(() => VideoRepairer.Repair(broken, output, reference));
        Assert.StartsWith(message, refused.Message);
        Assert.False(File.Exists(output));
    }

    /// <summary>
    /// An HEVC recording without its index is rebuilt from a reference whose hvcC lists a parameter
    /// set of a single byte, here ahead of the VPS; the set is passed over.
    /// </summary>
    [Fact]
    public void HevcVideoIsRebuiltFromAReferenceWithAOneByteParameterSet()
    {
        var original = Make("original.mp4", "aac", "-x265-params log-level=error", codec: "libx265");
        var reference = Make("reference.mp4", "aac", "-x265-params log-level=error", "testsrc2", "libx265");
        var broken = Cut(original, File.ReadAllBytes(original).AsSpan().LastIndexOf("moov"u8) - 4);
        var bytes = File.ReadAllBytes(reference);
        var moov = bytes.AsSpan().LastIndexOf("moov"u8) - 4;
        // The moov comes last, so it and the boxes down to the hvcC can grow by three bytes
        // without moving a frame.
        foreach (var type in new[] { "moov", "trak", "mdia", "minf", "stbl", "stsd", "hev1", "hvcC" })
        {
            var at = moov + bytes.AsSpan(moov).IndexOf(Encoding.Latin1.GetBytes(type)) - 4;
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(at), BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(at)) + 3);
        }
        // The first array follows the box header and 23 bytes of fields: a type byte, a two-byte
        // count, then each set's two-byte size and bytes. It gains a set of one byte, the VPS's first.
        var array = moov + bytes.AsSpan(moov).IndexOf("hvcC"u8) + 4 + 23;
        bytes[array + 2]++;
        File.WriteAllBytes(reference, [.. bytes[..(array + 3)], 0, 1, bytes[array + 5], .. bytes[(array + 3)..]]);
        var output = Path.Combine(_folder, "out.mp4");

        VideoRepairer.Repair(broken, output, reference);
        Decodes(output);
        var frames = Packets(output).Select(p => p.Split(',')[^1]).ToArray();
        Assert.InRange(frames.Length, 70, 75);
        Assert.Equal(Packets(original).Select(p => p.Split(',')[^1]).Take(frames.Length), frames);
    }

    /// <summary>
    /// Bytes without boxes or frames are no video, and a repair is refused; so are bytes behind a
    /// box whose 64-bit size reaches far past the end of the file.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FileWithoutVideoDataIsNoVideo(bool hugeBox)
    {
        var path = Path.Combine(_folder, "noise.mp4");
        var bytes = new byte[64 * 1024];
        new Random(1).NextBytes(bytes);
        // A free box of 16 bytes, then one of size 1 whose 64-bit size is just under long.MaxValue.
        if (hugeBox)
            Convert.FromHexString("00000010" + "66726565" + "0000000000000000" + "00000001" + "66726565" + "7FFFFFFFFFFFFFF0")
                .CopyTo(bytes, 0);
        File.WriteAllBytes(path, bytes);

        var diagnosis = VideoRepairer.Inspect(path);
        Assert.Equal(VideoProblem.NotAVideo, diagnosis.Problem);
        Assert.False(diagnosis.CanRepair);
        Assert.Throws<InvalidDataException>(() => VideoRepairer.Repair(path, Path.Combine(_folder, "out.mp4")));
    }
}
