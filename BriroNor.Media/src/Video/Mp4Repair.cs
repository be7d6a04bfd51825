namespace BriroNor.Media.Video;

/// <summary>What came out of reading a video file without changing it.</summary>
public sealed class VideoDiagnosis
{
    public required string Path { get; init; }
    public long Length { get; init; }
    public VideoProblem Problem { get; init; }
    public string Summary { get; init; } = "";
    public IReadOnlyList<TrackSummary> Tracks { get; init; } = Array.Empty<TrackSummary>();

    /// <summary>True when a repair takes a reference video.</summary>
    public bool NeedsReference => Problem == VideoProblem.MissingIndex;

    /// <summary>True when the tool can attempt a repair.</summary>
    public bool CanRepair => Problem is VideoProblem.None or VideoProblem.Truncated or VideoProblem.MissingIndex;

    // What a repair needs once it has been decided to act.
    internal Mp4Movie? Movie { get; init; }

    /// <summary>
    /// Together with DataEnd, bounds a region of the file that a repair reads from; only set on
    /// diagnoses that led to acting.
    /// </summary>
    internal long DataStart { get; init; }

    internal long DataEnd { get; init; }

    /// <summary>The file's own leading box, if it has one.</summary>
    internal byte[]? FtypBox { get; init; }
}
