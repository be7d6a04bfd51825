namespace BriroNor.Media.Video;

internal enum VideoCodecKind { H264 = 0, Hevc = 1 }

/// <summary>
/// None is the zero value, so a default VideoProblem means no problem.
/// </summary>
public enum VideoProblem
{
    None = 0,
    Truncated = 1,
    MissingIndex = 2,
    NotAVideo = 3,
}

/// <summary>One sample of a video file: where it lives, how large, and its timeline in the
/// media's own clock. `CompositionOffset` is the display offset from decode time; `IsSync` marks
/// a keyframe.</summary>
public struct Mp4Sample
{
    public long Offset;
    /// <summary>
    /// Size is in bytes, and Duration is in the media's own clock units.
    /// </summary>
    public int Size;
    public uint Duration;
    public int CompositionOffset;
    public bool IsSync;
}
