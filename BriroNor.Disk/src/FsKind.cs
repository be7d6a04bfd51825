namespace BriroNor.Disk;

/// <summary>The file system found on a volume.</summary>
public enum FsKind { Unknown, Ntfs, Fat12, Fat16, Fat32, ExFat }
