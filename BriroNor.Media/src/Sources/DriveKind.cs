/*
 * Distinguishes two kinds of drive source: a volume or a whole disk.
 */
namespace BriroNor.Media.Sources;

public enum DriveKind
{
    /// <summary>
    /// Being zero, this is the value an uninitialized DriveKind holds.
    /// </summary>
    Volume = 0,
    WholeDisk = 1,
}
