namespace BriroNor.Media.Video;

/// <summary>What a repair produced.</summary>
public sealed class VideoRepairResult
{
    public required string OutputPath { get; init; }
    public required string Method { get; init; }
    public IReadOnlyList<TrackSummary> Tracks { get; init; } = Array.Empty<TrackSummary>();
    /// <summary>
    /// The longest track, not a sum: an audio track of 12.5 seconds and a video track of 10 gives
    /// 12.5; no tracks gives 0.
    /// </summary>
    public double Seconds => Tracks.Count == 0
        ? 0 : Tracks.Max(t => t.Seconds);
    public double SecondsLeftOut { get; init; }

    /// <summary>Things the tool had to decide for you.</summary>
    public List<string> Warnings { get; } = new();
}
