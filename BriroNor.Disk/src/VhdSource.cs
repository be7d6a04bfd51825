/*
 * Presents a VHD file as the disk it contains. Open reads the 512-byte footer at the file's end
 * for the disk size and type, and for a dynamic disk also loads the sparse header and block
 * allocation table. ReadAligned serves a fixed disk straight from the file. For a dynamic disk it
 * works block by block, mapping each block through the table past its sector bitmap and returning
 * zeros for unallocated blocks. Dispose closes the wrapped file.
 */
using System.Buffers.Binary;
using BriroNor.Media.Sources;

namespace BriroNor.Disk;

/// <summary>A virtual hard disk (VHD), read as the plain disk it holds.</summary>
/// <remarks>Fixed and dynamic disks are read; a differencing disk is refused (open its parent
/// instead). The newer VHDX format is not read.</remarks>
public sealed class VhdSource : ByteSource
{
    private readonly ImageFileSource _file;
    private readonly uint[]? _bat;       // null for a fixed disk
    private readonly long _blockSize;    // dynamic only
    private readonly long _bitmapBytes;

    private VhdSource(ImageFileSource file, long length, uint[]? bat, long blockSize)
    {
        _file = file;
        Length = length;
        _bat = bat;
        _blockSize = blockSize;
        long sectors = blockSize / 512;
        // Each block begins with a bitmap of one bit per 512-byte sector, padded to whole sectors:
        // a 1 MiB block has 2048 sectors and 256 bitmap bytes, rounded up to 512.
        _bitmapBytes = ((sectors / 8 + 511) / 512) * 512;
    }

    public override string Name => _file.Name;
    public override long Length { get; }

    public static bool IsVhd(ImageFileSource file)
    {
        if (file.Length < 512) return false;
        Span<byte> cookie = stackalloc byte[512];
        file.Read(file.Length - 512, cookie);
        return cookie[..8].SequenceEqual("conectix"u8);
    }

    public static VhdSource Open(ImageFileSource file)
    {
        byte[] footer = new byte[512];
        file.Read(file.Length - 512, footer);
        // Footer fields are big-endian: the current disk size is at offset 48 and the disk type at
        // 60.
        long currentSize = BinaryPrimitives.ReadInt64BigEndian(footer.AsSpan(48));
        uint type = BinaryPrimitives.ReadUInt32BigEndian(footer.AsSpan(60));

        if (type == 2) // fixed: the data fills the file to the footer
            return new VhdSource(file, Math.Min(currentSize, file.Length - 512), null, 0);

        if (type == 4) // differencing: unchanged blocks live only in the parent
            throw new NotSupportedException("This is a differencing virtual disk: open its parent disk (or merge them in Hyper-V) instead.");
        if (type != 3) // not dynamic either
            throw new NotSupportedException("This virtual disk type is not supported.");

        long dynOffset = BinaryPrimitives.ReadInt64BigEndian(footer.AsSpan(16));
        byte[] header = new byte[1024];
        if (file.Read(dynOffset, header) < 1024 || !header.AsSpan(0, 8).SequenceEqual("cxsparse"u8))
            throw new InvalidDataException("The virtual disk's header is damaged.");
        long tableOffset = BinaryPrimitives.ReadInt64BigEndian(header.AsSpan(16));
        int entries = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(28));
        long blockSize = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(32));
        if (blockSize < 512 || blockSize % 512 != 0 || entries <= 0 || entries > 16 * 1024 * 1024)
            throw new InvalidDataException("The virtual disk's header is damaged.");

        byte[] buffer = new byte[entries * 4];
        file.Read(tableOffset, buffer);
        uint[] bat = new uint[entries];
        for (int i = 0; i < entries; i++) bat[i] = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(i * 4));

        // The size is capped at entries × block size, the most the table can map.
        return new VhdSource(file, Math.Min(currentSize, entries * blockSize), bat, blockSize);
    }

    protected override int ReadAligned(long offset, Span<byte> buffer)
    {
        int count = (int)Math.Min(buffer.Length, Length - offset);
        if (count <= 0) return 0;
        if (_bat == null) return _file.Read(offset, buffer[..count]);

        int done = 0;
        while (done < count)
        {
            long at = offset + done;
            long block = at / _blockSize;
            long inBlock = at % _blockSize;
            int n = (int)Math.Min(count - done, _blockSize - inBlock);
            Span<byte> part = buffer.Slice(done, n);
            // A block past the table or marked 0xFFFFFFFF has no data in the file and reads as
            // zeros. Otherwise its entry is a sector number, so the data starts at entry × 512
            // plus the bitmap.
            uint sector = block < _bat.Length ? _bat[block] : uint.MaxValue;
            if (sector == uint.MaxValue)
            {
                part.Clear();
            }
            else
            {
                int read = _file.Read(sector * 512L + _bitmapBytes + inBlock, part);
                // A short read zero-fills the rest of the part, so the full count is always
                // returned.
                if (read < n) part[read..].Clear();
            }
            done += n;
        }
        return count;
    }

    public override void Dispose() => _file.Dispose();
}
