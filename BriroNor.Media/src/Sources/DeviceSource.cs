using Microsoft.Win32.SafeHandles;

namespace BriroNor.Media.Sources;

/// <summary>
/// A whole disk or a volume read straight from its device, only read. Sectors the device cannot
/// read come back as zeros and are counted in <see cref="BadSectors"/>.
/// </summary>
public sealed class DeviceSource : ByteSource
{
    private readonly SafeFileHandle _handle;
    // Sector numbers rather than a count, so a bad sector read again by a later pass is not
    // counted twice.
    private readonly HashSet<long> _bad = [];

    /// <summary>Opens the drive a <see cref="DriveEntry.Id"/> names; without the right to read it, throws <see cref="UnauthorizedAccessException"/>.</summary>
    public DeviceSource(string id)
    {
        Name = id;
        // Windows reads a volume through its raw path \\.\C:.
        Device = OperatingSystem.IsWindows() ? @"\\.\" + id.TrimEnd('\\') : id;
        _handle = File.OpenHandle(Device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (OperatingSystem.IsWindows())
        {
            Length = RandomAccess.GetLength(_handle);
        }
        else
        {
            // A block device's file length reads as 0, so the size (always in 512-byte units) and
            // the sector size come from sysfs.
            var name = DriveCatalog.SysfsName(Device);
            Length = DriveCatalog.ReadSysfs($"/sys/class/block/{name}/size") * 512;
            SectorSize = (int)DriveCatalog.ReadSysfs($"/sys/block/{DriveCatalog.DiskOf(name)}/queue/logical_block_size");
        }
    }

    public override string Name { get; }
    public override long Length { get; }
    public override int SectorSize { get; } = 512;

    /// <summary>The path the device was opened by.</summary>
    internal string Device { get; }

    /// <summary>How many sectors could not be read so far.</summary>
    public long BadSectors
    {
        get { lock (_bad) return _bad.Count; }
    }

    protected override int ReadAligned(long offset, Span<byte> buffer)
    {
        try
        {
            return ImageFileSource.ReadAll(_handle, offset, buffer);
        }
        catch (IOException)
        {
            // The failing read is retried sector by sector, so only the sectors that really
            // cannot be read are lost.
            int done = 0;
            while (done < buffer.Length)
            {
                var sector = buffer.Slice(done, Math.Min(SectorSize, buffer.Length - done));
                int read;
                try
                {
                    read = ImageFileSource.ReadAll(_handle, offset + done, sector);
                }
                catch (IOException)
                {
                    sector.Clear();
                    lock (_bad) _bad.Add((offset + done) / SectorSize);
                    read = sector.Length;
                }
                done += read;
                if (read < sector.Length) break;
            }
            return done;
        }
    }

    public override void Dispose() => _handle.Dispose();
}
