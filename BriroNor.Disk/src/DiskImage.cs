using BriroNor.Media.Sources;

namespace BriroNor.Disk;

/// <summary>Opens a disk image for reading; a virtual machine disk (VHD) is unwrapped, the rest is read as is.</summary>
public static class DiskImage
{
    public static ByteSource Open(string path)
    {
        ImageFileSource file = new(path);
        // On failure the file is closed before the error is passed on. On success the returned
        // source owns it.
        try { return VhdSource.IsVhd(file) ? VhdSource.Open(file) : file; }
        catch { file.Dispose(); throw; }
    }
}
