/*
 * Mounts an exFAT volume read-only and rebuilds its directory tree, including file sets whose
 * entries are marked deleted. Mount reads the boot sector, falling back to the backup at sector
 * 12, and loads the whole FAT into memory. LoadTree first scans the root for the allocation
 * bitmap, which ClusterInUse depends on, and for the label. It then walks the directories
 * recursively through ReadDirectory, which shares a visited set and a running directory count to
 * stop cycles and runaway recursion.
 */
using System.Buffers.Binary;
using System.Text;
using BriroNor.Media.Sources;
namespace BriroNor.Disk;

/// <summary>Read-only exFAT implementation, including allocation bitmap, noncontiguous files, and deleted directory records.</summary>
internal sealed class ExFatFileSystem : ClusterFileSystem
{
    private uint _rootCluster;
    /// <summary>
    /// One bit per cluster, starting at cluster 2; it stays null until LoadTree finds the bitmap
    /// entry.
    /// </summary>
    private byte[]? _bitmap;
    /// <summary>
    /// Counts directories across every ReadDirectory call on this instance and is never reset.
    /// </summary>
    private int _directories;
    private ExFatFileSystem(ByteSource volume, BootInfo boot) : base(volume, boot) { }
    public static ExFatFileSystem Mount(ByteSource volume, BootInfo boot)
    {
        var sector = new byte[512];
        volume.Read(0, sector);
        // The fields read below come from whichever sector was read last, so a damaged primary is
        // replaced by the backup region starting at sector 12.
        if (BootSector.Parse(sector)?.Kind != FsKind.ExFat) volume.Read(12L * boot.BytesPerSector, sector);
        var bps = boot.BytesPerSector;
        var fs = new ExFatFileSystem(volume, boot)
        {
            HeapStart = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(88)) * bps,
            ClusterCount = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(92)),
            _rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(96)),
            EndOfChain = 0xFFFFFFF7u,
        };
        // Caps the count at what fits between the heap and the end of the volume. Example: heap at
        // 1 MiB, 65 MiB volume and 32 KiB clusters give at most 2048.
        fs.ClusterCount = Math.Min(fs.ClusterCount, Math.Max(0L, (boot.VolumeBytes - fs.HeapStart) / fs.ClusterSize));
        var fatOff = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(80)) * bps;
        // Entries 0 and 1 are reserved, so the table holds ClusterCount + 2 four-byte entries.
        var raw = new byte[(fs.ClusterCount + 2) * 4];
        volume.Read(fatOff, raw);
        if (BinaryPrimitives.ReadUInt32LittleEndian(raw) != 0xFFFFFFF8u) throw new InvalidDataException("The exFAT allocation table could not be read.");
        fs.Fat = new uint[fs.ClusterCount + 2];
        for (var i = 0; i < fs.Fat.Length; i++) fs.Fat[i] = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(i * 4));
        return fs;
    }
    protected override bool ClusterInUse(long cluster)
    {
        if (_bitmap == null) return false;
        // Cluster c maps to bit (c-2)%8 of byte (c-2)/8, so cluster 10 is bit 0 of byte 1.
        // Clusters below 2 or past the bitmap count as in use, while a missing bitmap makes every
        // cluster free.
        var i = cluster - 2; return i < 0 || i / 8 >= _bitmap.Length || (_bitmap[i / 8] & (1 << (int)(i % 8))) != 0;
    }
    protected override void LoadTree(IProgress<double>? progress, CancellationToken ct)
    {
        var root = ReadClusters(Chain(_rootCluster, 1 << 16, out _), long.MaxValue);
        for (int i = 0; i + 32 <= root.Length && root[i] != 0; i += 32)
        {
            // Only the first bitmap entry is taken; its first cluster sits at byte 20 and its
            // length in bytes at byte 24.
            if (root[i] == 0x81 && _bitmap == null)      // Allocation Bitmap
            {
                var c = new ClusterContent(BinaryPrimitives.ReadUInt32LittleEndian(root.AsSpan(i + 20)), BinaryPrimitives.ReadInt64LittleEndian(root.AsSpan(i + 24)), false);
                _bitmap = ReadClusters(Clusters(c, out _), c.Size);
            }
            // Byte 1 holds the label length in UTF-16 units, capped at 11.
            if (root[i] == 0x83) Label = Encoding.Unicode.GetString(root.AsSpan(i + 2, Math.Min(11, (int)root[i + 1]) * 2));
        }
        ReadDirectory(root, Root, false, [_rootCluster], 0, ct);
        MarkOverlaps();
        progress?.Report(1);
    }
    private void ReadDirectory(byte[] dir, FsNode parent, bool deleted, HashSet<uint> visited, int depth, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); if (depth > 64 || ++_directories > 500000) return;
        for (var i = 0; i + 32 <= dir.Length; i += 32)
        {
            var t = dir[i]; if (t == 0) break;
            // Masking off 0x80, the in-use bit, keeps deleted entries; only File entries (type 5)
            // start a set.
            var basic = t & 0x7F;
            if (basic != 0x05) continue;                                    // File Directory Entry
            var isDeleted = (t & 0x80) == 0 || deleted;
            var sec = dir[i + 1];
            // A set needs a stream entry plus at least one name entry, all inside the buffer. For
            // example, 3 secondaries at offset 64 need bytes up to 192.
            if (sec < 2 || i + 32 * (sec + 1) > dir.Length) continue;
            // For exFAT, note that the deleted bit of the stream is cleared on deletion, so the deletion judgment relies on the file entry.
            var s = i + 32;
            // The stream entry must follow the file entry, and for a live file it must also be in
            // use (0xC0).
            if ((dir[s] & 0x7F) != 0x40 || !isDeleted && dir[s] != 0xC0) continue;
            int nameLen = dir[s + 3]; var sb = new StringBuilder();
            // Each name entry holds 15 UTF-16 units, and appending stops at the length from stream
            // byte 3; a 20-character name takes 15 units plus 5.
            for (int j = 0; j < sec - 1 && sb.Length < nameLen; j++)
            {
                var n = s + 32 * (j + 1); if ((dir[n] & 0x7F) != 0x41) break; // 0xC1=Alive,0x41=Deleted
                for (int k = 0; k < 15 && sb.Length < nameLen; k++) sb.Append((char)BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(n + 2 + 2 * k)));
            }
            if (sb.Length == 0) continue;
            var attr = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(i + 4));
            // The stream gives the first cluster at 20 and the length at 24, and flag 0x02 marks
            // data stored without a FAT chain.
            var c = new ClusterContent(BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(s + 20)), BinaryPrimitives.ReadInt64LittleEndian(dir.AsSpan(s + 24)), (dir[s + 1] & 0x02) != 0);
            if (isDeleted && !c.Consecutive && c.FirstCluster != 0)
            {
                // Rounds up to whole clusters: 100000 bytes with 32768-byte clusters need 4.
                var need = (c.Size + ClusterSize - 1) / ClusterSize;
                var chain = Chain(c.FirstCluster, need, out var broken);
                if (broken || chain.Count != need) c = c with { Consecutive = true };   // The chain cannot be followed; read the clusters as contiguous.
            }
            // An entry whose start cluster is out of range is dropped entirely, directory or not.
            if (c.FirstCluster != 0 && !ValidCluster(c.FirstCluster)) continue;
            var node = new FsNode(sb.ToString(), (attr & 0x10) != 0)
            {
                Deleted = isDeleted,
                Created = Stamp(dir, i + 8, dir[i + 20]), Modified = Stamp(dir, i + 12, dir[i + 21])
            };
            parent.Add(node);
            if ((attr & 0x10) == 0) { MarkHealth(node, c); continue; }
            // The visited set stops cycles and stops clusters shared by several entries from being
            // read twice.
            if (c.FirstCluster == 0 || !visited.Add(c.FirstCluster)) continue;
            // Directory data is capped at 256 MiB.
            var data = ReadClusters(Clusters(c, out _), Math.Min(c.Size, 1 << 28));
            ReadDirectory(data, node, isDeleted, visited, depth + 1, ct);
        }
    }
    private static DateTime? Stamp(byte[] d, int at, byte tenMs)
    {
        // The high 16 bits hold the date and the low 16 the time; the extra byte refines the time
        // in 10 ms steps.
        var w = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at));
        return DosTime((ushort)(w >> 16), (ushort)w, tenMs);
    }
}
