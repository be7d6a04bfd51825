/*
 * Describes a parsed volume boot sector, with its file system kind, geometry, size and label plus
 * internal check data; KindName turns the kind into display text.
 */
namespace BriroNor.Disk;

public sealed record BootInfo(FsKind Kind, int BytesPerSector, long ClusterSize, long VolumeBytes, string Label)
{
    public long BackupSector { get; init; }
    internal long CheckOffset { get; init; }
    internal byte[] CheckBytes { get; init; } = [];
    internal long CheckOffset2 { get; init; } = -1;

    public string KindName => Kind switch {
        FsKind.Ntfs => "NTFS",
        FsKind.Fat12 => "FAT12",
        FsKind.Fat16 => "FAT16",
        FsKind.Fat32 => "FAT32",
        FsKind.ExFat => "exFAT",
        _ => "Unknown",
    };
}
