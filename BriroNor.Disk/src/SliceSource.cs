using BriroNor.Media.Sources;

namespace BriroNor.Disk;

/// <summary>A window into another source (one volume). It only reads.</summary>
public sealed class SliceSource : ByteSource
{
    private readonly ByteSource _inner;
    private readonly long _offset;

    public SliceSource(ByteSource inner, long offset, long length, string name)
    {
        _inner = inner;
        _offset = offset;
        // The length is clipped to what the inner source holds past offset, and is never negative.
        Length = Math.Max(0, Math.Min(length, inner.Length - offset));
        Name = name;
    }

    public override string Name { get; }
    public override long Length { get; }
    public override int SectorSize => _inner.SectorSize;

    /// <summary>The image this volume was lifted from.</summary>
    public ByteSource Inner => _inner;

    /// <summary>Where this volume starts on the image. With <see cref="ByteSource.Length"/>, the span it occupies.</summary>
    public long Offset => _offset;

    protected override int ReadAligned(long offset, Span<byte> buffer)
    {
        // Reads are clipped at the window's end.
        int count = (int)Math.Min(buffer.Length, Length - offset);
        return count > 0 ? _inner.Read(_offset + offset, buffer[..count]) : 0;
    }

    public override void Dispose() { }
}
