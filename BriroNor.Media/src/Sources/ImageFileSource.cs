using Microsoft.Win32.SafeHandles;

namespace BriroNor.Media.Sources;

/// <summary>A disk image file (raw or the file behind a virtual disk), only read.</summary>
public sealed class ImageFileSource : ByteSource
{
    private readonly SafeFileHandle _handle;

    public ImageFileSource(string path)
    {
        _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Name = System.IO.Path.GetFileName(path);
        Length = RandomAccess.GetLength(_handle);
    }

    public override string Name { get; }
    public override long Length { get; }

    protected override int ReadAligned(long offset, Span<byte> buffer) => ReadAll(_handle, offset, buffer);

    /// <summary>Reads until the buffer is full or the file ends (a file may hand back less than asked).</summary>
    internal static int ReadAll(SafeFileHandle handle, long offset, Span<byte> buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            int read = RandomAccess.Read(handle, buffer[done..], offset + done);
            if (read <= 0) break;
            done += read;
        }
        return done;
    }

    public override void Dispose() => _handle.Dispose();
}
