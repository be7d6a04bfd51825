using BriroNor.Disk;
using BriroNor.Media.Sources;

namespace BriroNor.Tools.PartitionRecovery.ViewModels;

/// <summary>One entry of the drive list: a drive of this machine or a disk image file.</summary>
public sealed class SourceOption
{
    public string Title { get; init; } = "";
    public string Details { get; init; } = "";

    /// <summary>The icon's resource key without its "Icon" prefix: "Drive", "Database", "SdCard" or "File".</summary>
    public string IconKey { get; init; } = "";

    /// <summary>The drive, or null for an image file.</summary>
    public DriveEntry? Drive { get; init; }

    /// <summary>The image file, or null for a drive.</summary>
    public string? ImagePath { get; init; }

    /// <summary>Opens the image or the drive for reading.</summary>
    public ByteSource Open() => ImagePath is not null ? DiskImage.Open(ImagePath) : new DeviceSource(Drive!.Id);
}
