namespace BriroNor.Disk;

/// <summary>Cluster-level recovery result of each child file system.</summary>
public sealed class RecoveryResult
{
    public int Saved { get; set; }
    public int Failed { get; set; }
    public long Bytes { get; set; }
    public int SkippedByLimit { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<string> Errors { get; } = [];
}
