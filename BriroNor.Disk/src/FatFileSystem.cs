/*
 * Mounts FAT12, FAT16 and FAT32 volumes read-only and rebuilds their directory tree, deleted
 * entries included. Mount works out the layout from the boot sector or its backup, then decodes
 * the first FAT copy whose first byte agrees with the media descriptor. LoadTree reads the root,
 * either a fixed region or a cluster chain, and ReadDirectory recurses through it, pairing
 * long-name pieces with short entries and rebuilding deleted subdirectories by scanning
 * consecutive clusters. Every cluster taken as directory data is recorded in _directoryClusters.
 * The optional free-space search skips those clusters and links any directory-like clusters it
 * finds under lost folders.
 */
using System.Buffers.Binary;
using System.Text;
using BriroNor.Media.Sources;
namespace BriroNor.Disk;

/// <summary>FAT12/16/32 read-only implementation, including directory write times and deleted entries.</summary>
internal sealed class FatFileSystem : ClusterFileSystem
{
    /// <summary>
    /// Byte offset of the fixed FAT12/16 root region; for FAT32 this is where the data heap begins.
    /// </summary>
    private long _rootStart;
    private int _rootEntries;
    /// <summary>
    /// Stays 0 for FAT12/16, so the visited set seeded with it then holds only the unused cluster
    /// 0.
    /// </summary>
    private uint _rootCluster;
    private int _directories;
    /// <summary>
    /// Clusters already known to hold directory data, so the free-space search neither re-reads nor
    /// re-links them.
    /// </summary>
    private readonly HashSet<uint> _directoryClusters = new();
    private FatFileSystem(ByteSource volume, BootInfo boot) : base(volume, boot) { }
    /// <summary>
    /// Code page 437 is only available once the code-pages provider is registered, which CreateOem
    /// does first.
    /// </summary>
    private static readonly Encoding Oem = CreateOem();
    /// <summary>Short names use the OEM code page 437.</summary>
    private static Encoding CreateOem() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(437); }
    public static FatFileSystem Mount(ByteSource volume, BootInfo boot)
    {
        var sector = new byte[512]; volume.Read(0, sector); var primaryValid = BootSector.Parse(sector)?.Kind is FsKind.Fat12 or FsKind.Fat16 or FsKind.Fat32;
        // The backup is used only when sector 0 does not parse as FAT and the boot info names a
        // backup sector.
        if (!primaryValid && boot.BackupSector > 0) volume.Read(boot.BackupSector * boot.BytesPerSector, sector);
        var bps = boot.BytesPerSector; var tableCount = sector[16]; long spf = BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(22));
        // A 16-bit sectors-per-FAT of 0 means the 32-bit FAT32 field at offset 36 applies.
        if (spf == 0) spf = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(36));
        var fs = new FatFileSystem(volume, boot) { _rootEntries = BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(17)), _rootCluster = boot.Kind == FsKind.Fat32 ? BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(44)) : 0 };
        var fatOff = (long)BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(14)) * bps; fs._rootStart = fatOff + tableCount * spf * bps;
        // The root region is rounded up to whole sectors: 512 entries × 32 bytes give 32 sectors
        // of 512. FAT32 has 0 root entries, so the heap starts right after the FATs.
        fs.HeapStart = fs._rootStart + ((fs._rootEntries * 32L) + bps - 1) / bps * bps;
        fs.ClusterCount = (boot.VolumeBytes - fs.HeapStart) / fs.ClusterSize;
        fs.EndOfChain = boot.Kind == FsKind.Fat12 ? 0xFF7u : boot.Kind == FsKind.Fat16 ? 0xFFF7u : 0x0FFFFFF7u;
        fs.Label = boot.Label;
        var mediaId = sector[21];
        for (var k = 0; k < tableCount; k++)
        {
            // Reads at most four bytes per entry plus one sector of slack, which covers every
            // entry width without reading a whole large FAT.
            var raw = new byte[Math.Min(spf * bps, (fs.ClusterCount + 2) * 4 + bps)];
            volume.Read(fatOff + k * spf * bps, raw);
            // A copy is accepted when its first byte equals the media descriptor, or when both are
            // 0xF8 or higher.
            if (raw[0] != mediaId && !(raw[0] >= 0xF8 && mediaId >= 0xF8)) continue;
            fs.Fat = fs.Decode(raw); if (k > 0) fs.Warnings.Add("The first file allocation table is damaged; the second copy was used."); return fs;
        }
        throw new InvalidDataException("The file allocation table (FAT) could not be read.");
    }
    private uint[] Decode(byte[] t)
    {
        var count = ClusterCount + 2; var fat = new uint[count];
        // FAT12 packs two 12-bit entries into three bytes at offset i*3/2. Even entries take the
        // low 12 bits and odd entries the high 12, so entry 3 reads offset 4 shifted right by 4.
        // Entries beyond a short table read as 0, meaning free, and FAT32 drops the top 4 reserved
        // bits.
        for (long i = 0; i < count; i++) fat[i] = Kind switch {
            FsKind.Fat12 => i * 3 / 2 + 1 >= t.Length ? 0u : ((i & 1) == 0 ? (uint)(BinaryPrimitives.ReadUInt16LittleEndian(t.AsSpan((int)(i * 3 / 2))) & 0xFFF) : (uint)BinaryPrimitives.ReadUInt16LittleEndian(t.AsSpan((int)(i * 3 / 2))) >> 4),
            FsKind.Fat16 => i * 2 + 1 >= t.Length ? 0u : BinaryPrimitives.ReadUInt16LittleEndian(t.AsSpan((int)(i * 2))),
            _ => i * 4 + 3 >= t.Length ? 0u : BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan((int)(i * 4))) & 0x0FFFFFFF,
        };
        return fat;
    }
    protected override void LoadTree(IProgress<double>? progress, CancellationToken ct)
    {
        byte[] root;
        // The FAT32 root's clusters are recorded so the free-space search skips them.
        if (Kind == FsKind.Fat32) { var chain = Chain(_rootCluster, 1 << 16, out _); _directoryClusters.UnionWith(chain); root = ReadClusters(chain, long.MaxValue); }
        else { root = new byte[_rootEntries * 32]; Volume.Read(_rootStart, root); }
        var visited = new HashSet<uint> { _rootCluster };
        // The root is walked as live, with isRoot set so that a label entry may fill an empty
        // Label.
        ReadDirectory(root, Root, false, true, visited, 0, ct);
        if (SearchFreeSpace) SearchFreeClusters(visited, progress, ct);
        MarkOverlaps();
        progress?.Report(1);
    }
    /// <summary>Forensic search of free space. Free clusters are read in runs of up to 1 MiB, and clusters
    /// that look like directory data are linked as lost directories.</summary>
    private void SearchFreeClusters(HashSet<uint> visited, IProgress<double>? progress, CancellationToken ct)
    {
        // Each run covers up to 1 MiB and at least one cluster: 4 KiB clusters give 256 per read,
        // 2 MiB clusters give 1.
        var end = ClusterCount + 2; var span = (int)Math.Max(1, (1 << 20) / ClusterSize);
        var buffer = new byte[span * ClusterSize]; var found = new SortedDictionary<uint, byte[]>();
        for (long c = 2; c < end;)
        {
            ct.ThrowIfCancellationRequested();
            // Clusters that are allocated or already known as directory data are passed over one
            // at a time.
            if (ClusterInUse(c) || _directoryClusters.Contains((uint)c)) { c++; continue; }
            var run = 1; for (; run < span && c + run < end && !ClusterInUse(c + run) && !_directoryClusters.Contains((uint)(c + run)); run++) { }
            Volume.Read(ClusterOffset(c), buffer.AsSpan(0, (int)(run * ClusterSize)));
            for (var k = 0; k < run; k++)
            {
                var d = buffer.AsSpan((int)(k * ClusterSize), (int)ClusterSize).ToArray();
                // A cluster is kept only if it starts with an entry, passes LooksLikeDirectory and
                // yields at least one valid entry from Entries.
                if (d[0] == 0 || !LooksLikeDirectory(d) || !Entries(d).Any()) continue;
                found[(uint)(c + k)] = d;
            }
            c += run; progress?.Report((double)c / end);
        }
        // First link the found directories that no other found directory refers to as a subdirectory,
        // then the remaining ones.
        var used = new HashSet<uint>(found.Values.SelectMany(d => Entries(d).Where(e => e.Item2).Select(e => e.Item1)));
        foreach (var pass in new[] { true, false })
            foreach (var (c, d) in found)
            {
                if (_directoryClusters.Contains(c) || (pass && used.Contains(c))) continue;
                // Linking marks the cluster, and reading it as deleted claims its subdirectories
                // through DeletedDirectory. Referenced clusters reached in the first pass are
                // therefore skipped in the second, which links only the rest.
                _directoryClusters.Add(c); visited.Add(c); ReadDirectory(d, LostFolder(), true, false, visited, 1, ct);
            }
    }
    private IEnumerable<(uint, bool)> Entries(byte[] data)
    {
        for (var i = 0; i + 32 <= data.Length && data[i] != 0; i += 32)
        {
            // Skips long-name pieces, dot entries and volume labels.
            if ((data[i + 11] & 0x3F) == 0x0F || data[i] == '.' || (data[i + 11] & 0x08) != 0) continue;
            var start = (uint)(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 26)) | (Kind == FsKind.Fat32 ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 20)) << 16 : 0));
            long size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i + 28)); var dir = (data[i + 11] & 0x10) != 0;
            // An entry counts only with a valid start cluster and a decodable write date. A
            // directory must have size 0, and a file a size from 1 byte up to the volume size.
            if (!ValidCluster(start) || DosTime(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 24)), 0) == null || (dir ? size != 0 : (size <= 0 || size > Boot.VolumeBytes))) continue;
            yield return (start, dir);
        }
    }
    private void ReadDirectory(byte[] dir, FsNode parent, bool deleted, bool isRoot, HashSet<uint> visited, int depth, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); if (depth > 64 || ++_directories > 500000) return;
        var pieces = new List<byte[]>();
        for (var i = 0; i + 32 <= dir.Length; i += 32)
        {
            var e = dir.AsSpan(i, 32); if (e[0] == 0) break;
            var attr = e[11];
            // Long-name pieces pile up until the short entry they belong to; every later entry
            // starts a fresh list.
            if ((attr & 0x3F) == 0x0F) { pieces.Add(e.ToArray()); continue; }
            var lfn = pieces; pieces = [];
            if (e[0] == '.') continue;
            // A label entry sets Label only in the root, only when it is not deleted, and only
            // while Label is still empty.
            if ((attr & 0x08) != 0) { if (isRoot && e[0] != 0xE5 && Label.Length == 0) Label = Oem.GetString(e[..11]).Trim(); continue; }
            // A deleted parent marks every child deleted.
            var gone = e[0] == 0xE5 || deleted;
            if (!Plausible(e)) continue;
            var name = LongName(lfn, e) ?? ShortName(e);
            var start = (uint)(BinaryPrimitives.ReadUInt16LittleEndian(e[26..]) | (Kind == FsKind.Fat32 ? BinaryPrimitives.ReadUInt16LittleEndian(e[20..]) << 16 : 0));
            long size = BinaryPrimitives.ReadUInt32LittleEndian(e[28..]);
            var isDir = (attr & 0x10) != 0;
            var n = new FsNode(name, isDir) { Deleted = gone, Created = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(e[16..]), BinaryPrimitives.ReadUInt16LittleEndian(e[14..])), Modified = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(e[24..]), BinaryPrimitives.ReadUInt16LittleEndian(e[22..])) };
            // A file with start cluster 0 is empty and still listed. A deleted file is passed as
            // contiguous, since its chain can no longer be followed.
            if (!isDir) { if (start == 0 || ValidCluster(start)) { MarkHealth(n, new(start, size, gone)); parent.Add(n); } continue; }
            // Directories are always listed, but their contents are skipped if they lack a valid
            // start, were visited already, or are deleted and now in use.
            parent.Add(n); if (start == 0 || !ValidCluster(start) || !visited.Add(start) || gone && ClusterInUse(start)) continue;
            byte[]? sub;
            if (gone) sub = DeletedDirectory(start);
            else { var chain = Chain(start, 1 << 16, out _); _directoryClusters.UnionWith(chain); sub = ReadClusters(chain, long.MaxValue); }
            if (sub != null) ReadDirectory(sub, n, gone, false, visited, depth + 1, ct);
        }
    }
    private byte[]? DeletedDirectory(uint first)
    {
        var result = new List<byte[]>();
        for (var c = first; ValidCluster(c) && result.Count < 256; c++)
        {
            var data = ReadClusters([c], ClusterSize);
            // The first cluster must open with a "." directory entry, or with an erased one (0xE5
            // then a space) followed by "..".
            if (result.Count == 0 && ((data[0] != '.' || data[11] != 0x10) && (data[0] != 0xE5 || data[1] != ' ' || data[11] != 0x10 || data[32] != '.'))) return null;
            // Later clusters must be free and still look like directory data.
            if (result.Count > 0 && (ClusterInUse(c) || !LooksLikeDirectory(data))) break;
            result.Add(data); _directoryClusters.Add(c);
            // A zero in the cluster's last entry slot means the directory ends inside it; for
            // 4096-byte clusters that is byte 4064.
            if (data.AsSpan((int)ClusterSize - 32)[0] == 0) break;
        }
        return result.Count == 0 ? null : result.SelectMany(p => p).ToArray();
    }
    private bool LooksLikeDirectory(byte[] data)
    {
        for (var i = 0; i + 32 <= data.Length; i += 32)
        {
            // A zero entry ends the data; a buffer that starts empty is rejected.
            if (data[i] == 0) return i > 0;
            if ((data[i + 11] & 0x3F) != 0x0F && !Plausible(data.AsSpan(i, 32))) return false;
        }
        return true;
    }
    private bool Plausible(ReadOnlySpan<byte> e)
    {
        // Bits 0x40 and 0x80 of the attribute byte must be clear.
        if ((e[11] & 0xC0) != 0) return false;
        for (var j = 1; j < 11; j++) if (e[j] < 0x20 || "\"*/:<>?\\|".Contains((char)e[j])) return false;
        // A first byte of 0x05 is let through because it stands for a real 0xE5 character.
        return e[0] >= 0x20 || e[0] == 0x05;
    }
    private static string ShortName(ReadOnlySpan<byte> e)
    {
        // An erased first character shows as '_', while 0x05 is turned back into 0xE5.
        var b = e[..11].ToArray(); if (b[0] == 0xE5) b[0] = (byte)'_'; else if (b[0] == 0x05) b[0] = 0xE5;
        var n = Oem.GetString(b, 0, 8).TrimEnd(); var x = Oem.GetString(b, 8, 3).TrimEnd();
        // Flag bits 0x08 and 0x10 of byte 12 lower-case the base name and extension, so "README
        // TXT" can become "readme.TXT".
        if ((e[12] & 0x08) != 0) n = n.ToLowerInvariant(); if ((e[12] & 0x10) != 0) x = x.ToLowerInvariant();
        return x.Length > 0 ? n + "." + x : n;
    }
    private static string? LongName(List<byte[]> pieces, ReadOnlySpan<byte> e)
    {
        if (pieces.Count == 0) return null;
        var check = pieces[0][13];
        // Every piece must carry the same checksum of the short name.
        if (pieces.Any(p => p[13] != check)) return null;
        // Deletion overwrote the first byte of a deleted entry, so all 256 values are tried, while
        // a live entry tests only its own byte.
        bool found = false; int i = e[0] == 0xE5 ? 0 : e[0];
        for (; i <= (e[0] == 0xE5 ? 255 : e[0]) && !found; i++)
        {
            // The checksum rotates the running byte right by one and adds the next name byte.
            byte s = 0; for (int j = 0; j < 11; j++) s = (byte)((((s & 1) << 7) + (s >> 1)) + (j == 0 ? i : e[j])); found = s == check;
        }
        if (!found) return null;
        var sb = new StringBuilder();
        // Pieces sit on disk last part first, so they are read in reverse.
        for (int p = pieces.Count - 1; p >= 0; p--)
        {
            var d = pieces[p]; var stop = false;
            // Each piece holds 13 UTF-16 units in three runs at offsets 1, 14 and 28, and NUL or
            // 0xFFFF padding ends it.
            foreach (var (o, n) in new[] { (1, 5), (14, 6), (28, 2) })
            {
                for (int j = 0; j < n && !stop; j++) { var c = (char)BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 2 * j)); if (c is '\0' or '\uFFFF') stop = true; else sb.Append(c); }
                if (stop) break;
            }
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }
}
