namespace BriroNor.Media.Sources;

/// <summary>
/// One drive of this machine as the drive list shows it. <see cref="Id"/> is what opens it:
/// the device path on Linux ("/dev/sda1"), the volume on Windows ("C:").
/// </summary>
public sealed record DriveEntry(string Id, string Title, DriveKind Kind, long Size, string Details);
