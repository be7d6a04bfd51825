using System.Buffers;

namespace BriroNor.Media.Sources;

/// <summary>A read-only run of bytes: a disk image, a device, or a window into another source.</summary>
public abstract class ByteSource : IDisposable
{
    public abstract string Name { get; }
    public abstract long Length { get; }

    /// <summary>The unit the source is read in; a read is always handed whole sectors.</summary>
    public virtual int SectorSize => 512;

    /// <summary>Reads at <paramref name="offset"/>, clipped at <see cref="Length"/>; returns the count read (0 at or past the end).</summary>
    public int Read(long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset >= Length || buffer.IsEmpty) return 0;
        if (buffer.Length > Length - offset) buffer = buffer[..(int)(Length - offset)];
        int sector = SectorSize;
        long start = offset / sector * sector;
        if (start == offset && buffer.Length % sector == 0) return ReadAligned(offset, buffer);

        // An unaligned request goes through a buffer of the whole sectors around it.
        int head = (int)(offset - start);
        int size = (head + buffer.Length + sector - 1) / sector * sector;
        byte[] aligned = ArrayPool<byte>.Shared.Rent(size);
        try
        {
            int read = ReadAligned(start, aligned.AsSpan(0, size));
            int count = Math.Clamp(read - head, 0, buffer.Length);
            aligned.AsSpan(head, count).CopyTo(buffer);
            return count;
        }
        finally { ArrayPool<byte>.Shared.Return(aligned); }
    }

    /// <summary>Reads whole sectors at a sector-aligned offset.</summary>
    protected abstract int ReadAligned(long offset, Span<byte> buffer);

    public virtual void Dispose() { }
}
