using System.Buffers.Binary;
using BriroNor.Media.Sources;

namespace BriroNor.Media.Photos;

/// <summary>A bounded reader over a byte source with a small cache between the reader and its source: a header re-read costs a memory copy, not a seek.</summary>
internal sealed class SourceReader
{
    public SourceReader(ByteSource source) => _source = source;

    private readonly ByteSource _source;
    /// <summary>
    /// Refills are aligned down to 4096, so reads going back a little past the cursor usually stay
    /// in the buffer.
    /// </summary>
    private readonly byte[] _buffer = new byte[256 * 1024];
    private int _bufferLength;
    private long _bufferStart = -1;

    /// <summary>Sets the reader at the beginning of a file, bounded to at most <paramref name="maxLength"/> bytes.</summary>
    public void Reset(long start, long maxLength)
    {
        Start = Position = start;
        // Clamped to the source length, so every reader method stops at the device end too.
        Limit = Math.Min(_source.Length, start + maxLength);
    }

    /// <summary>An absolute offset to the file's first byte and another to the limit of its length.</summary>
    public long Start { get; private set; }
    public long Position { get; set; }
    public long Limit { get; private set; }

    /// <summary>Data since the file's start - the format's measures are relative to it.</summary>
    public long Offset => Position - Start;

    /// <summary>A single byte, or false at the end of the source/the declared length.</summary>
    public bool TryReadByte(out byte value)
    {
        value = 0;

        if (!Fill())
            return false;

        value = _buffer[Position - _bufferStart];
        Position++;
        return true;
    }

    /// <summary>Exactly <paramref name="destination"/>'s worth of data since the cursor, or false (in which case the cursor is wherever it ran out - revert it).</summary>
    public bool TryRead(Span<byte> destination)
    {
        // Checked against Limit first, so a read never runs past the declared length even partly.
        if (Position + destination.Length > Limit)
            return false;

        // A read too big for the buffer goes to the source directly
        if (destination.Length > _buffer.Length / 2)
        {
            // A short read from the source leaves Position unchanged, unlike the buffered path
            // below.
            if (_source.Read(Position, destination) != destination.Length)
                return false;

            Position += destination.Length;
            return true;
        }

        while (!destination.IsEmpty)
        {
            if (!Fill())
                return false;

            var buffered = Buffered();
            var count = Math.Min(buffered.Length, destination.Length);
            buffered[..count].CopyTo(destination);

            destination = destination[count..];
            Position += count;
        }

        return true;
    }

    /// <summary>Moves the cursor past the next occurrence of <paramref name="value"/>, or returns false at the end of the source/the declared length.</summary>
    public bool SkipPast(byte value)
    {
        while (true)
        {
            if (!Fill())
                return false;

            var buffered = Buffered();
            var index = buffered.IndexOf(value);

            if (index >= 0)
            {
                Position += index + 1;
                return true;
            }

            // Buffered is cut at Limit, so advancing by its length never goes past the declared
            // length.
            Position += buffered.Length;
        }
    }

    /// <summary>Ensures at least one byte is buffered at the cursor - refilling it when the cursor left it - unless the cursor is at the end of the source/the declared length.</summary>
    private bool Fill()
    {
        if (Position >= Limit)
            return false;

        if (Position < _bufferStart || Position >= _bufferStart + _bufferLength)
        {
            // Aligned down, e.g. position 10000 loads from 8192; the buffer then holds the cursor
            // at index 1808.
            _bufferStart = Position / 4096 * 4096;
            _bufferLength = _source.Read(_bufferStart, _buffer);
        }

        // False when the source ends before the cursor: a short or empty read at the device end.
        return Position < _bufferStart + _bufferLength;
    }

    /// <summary>From the cursor to what is buffered, honouring the declared length.</summary>
    private ReadOnlySpan<byte> Buffered()
    {
        var start = (int)(Position - _bufferStart);
        // Limit - _bufferStart may exceed the buffer; Min keeps the cast within int range.
        var end = (int)Math.Min(_bufferLength, Limit - _bufferStart);
        return _buffer.AsSpan(start, end - start);
    }

    /// <summary>Reads at an offset from the file's start into <paramref name="destination"/> without affecting the cursor.</summary>
    public bool TryReadAt(long relativeOffset, Span<byte> destination)
    {
        if (relativeOffset < 0)
            return false;

        var before = Position;
        Position = Start + relativeOffset;
        var read = TryRead(destination);
        // Restored even when the read fails, so a failed probe never moves the cursor.
        Position = before;
        return read;
    }

    /// <summary>Skips <paramref name="count"/> bytes without buffering, when there is that many to skip from the cursor - otherwise returns false (skipping nothing).</summary>
    public bool Skip(long count)
    {
        // Only the bound is checked; past the buffer, the next Fill reloads from the source.
        if (count < 0 || Position + count > Limit)
            return false;

        Position += count;
        return true;
    }

    public bool TryU16BE(out ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        var ok = TryRead(bytes);
        value = ok ? BinaryPrimitives.ReadUInt16BigEndian(bytes) : (ushort)0;
        return ok;
    }

    public bool TryU32BE(out uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        var ok = TryRead(bytes);
        value = ok ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : 0;
        return ok;
    }

    public bool TryU64BE(out ulong value)
    {
        Span<byte> bytes = stackalloc byte[8];
        var ok = TryRead(bytes);
        value = ok ? BinaryPrimitives.ReadUInt64BigEndian(bytes) : 0;
        return ok;
    }
}
