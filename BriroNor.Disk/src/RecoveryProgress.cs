namespace BriroNor.Disk;

/// <summary>How far a save has come: files and bytes done of the total, and the file being written.</summary>
public sealed record RecoveryProgress(int Done, int Total, long Bytes, long TotalBytes, string File);
