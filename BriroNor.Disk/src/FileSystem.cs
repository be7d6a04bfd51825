using BriroNor.Media.Sources;

namespace BriroNor.Disk;

/// <summary>A volume's file system, read only: its tree of files, deleted ones included, and their data.</summary>
public abstract class FileSystem(ByteSource volume, BootInfo boot)
{
    private FsNode? _lost;

    public ByteSource Volume { get; } = volume;
    public BootInfo Boot { get; } = boot;
    public FsKind Kind => Boot.Kind;
    public string Label { get; protected set; } = "";
    public FsNode Root { get; } = new("", true);
    public List<string> Warnings { get; } = [];

    /// <summary>Also look through free space for lost folders (where the reader can).</summary>
    public bool SearchFreeSpace { get; set; }

    public int FileCount { get; private set; }
    public long FileBytes { get; private set; }
    public int DeletedFileCount { get; private set; }

    /// <summary>Mounts the reader for the boot sector's file system.</summary>
    public static FileSystem Open(ByteSource volume, BootInfo boot) => boot.Kind switch
    {
        FsKind.Ntfs => NtfsFileSystem.Mount(volume, boot),
        FsKind.Fat12 or FsKind.Fat16 or FsKind.Fat32 => FatFileSystem.Mount(volume, boot),
        FsKind.ExFat => ExFatFileSystem.Mount(volume, boot),
        _ => throw new NotSupportedException("This file system is not supported."),
    };

    /// <summary>Reads the tree, then counts its files.</summary>
    public void Load(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        LoadTree(progress, ct);
        var files = Root.SelfAndDescendants().Where(n => !n.IsDirectory).ToList();
        FileCount = files.Count;
        FileBytes = files.Sum(n => n.Size);
        DeletedFileCount = files.Count(n => n.Deleted);
    }

    protected abstract void LoadTree(IProgress<double>? progress, CancellationToken ct);

    /// <summary>Writes a file's data to <paramref name="output"/>.</summary>
    public abstract void CopyTo(FsNode file, Stream output, CancellationToken ct = default);

    /// <summary>The folder for files whose own folder is gone, made on first use.</summary>
    protected FsNode LostFolder()
    {
        if (_lost is null)
        {
            _lost = new FsNode("Lost files", true);
            Root.Add(_lost);
        }
        return _lost;
    }

    /// <summary>Copies bytes of the volume; what lies past its end is written as zeros.</summary>
    protected void CopyBytes(long offset, long count, Stream output, byte[] buffer, CancellationToken ct)
    {
        while (count > 0)
        {
            ct.ThrowIfCancellationRequested();
            int n = (int)Math.Min(buffer.Length, count);
            int read = Volume.Read(offset, buffer.AsSpan(0, n));
            if (read < n) Array.Clear(buffer, Math.Max(0, read), n - Math.Max(0, read));
            output.Write(buffer, 0, n);
            offset += n;
            count -= n;
        }
    }

    protected static void WriteZeros(Stream output, long count, byte[] buffer)
    {
        Array.Clear(buffer);
        while (count > 0)
        {
            int n = (int)Math.Min(buffer.Length, count);
            output.Write(buffer, 0, n);
            count -= n;
        }
    }
}
