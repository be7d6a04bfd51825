/*
 * Finds volumes on a disk image in two ways. Quick first tests whether sector 0 itself holds a
 * file system. Otherwise it lists the MBR entries, following extended chains, or the GPT when the
 * MBR is protective or lists nothing. It probes each listed span for a boot sector at its start or
 * a backup copy near its end. Deep reads the whole image, collects every 512-byte-aligned sector
 * that parses as a boot sector, turns head or backup copies into volume starts confirmed by Check,
 * and annotates those that no working listed partition already covers.
 */
using System.Buffers.Binary;
using System.Text;
using BriroNor.Media.Sources;

namespace BriroNor.Disk;

/// <summary>One span of a disk: a listed partition, the whole volume, or a lost volume found by the scan.</summary>
public sealed class FoundPartition
{
    /// <summary>Where the volume starts on the image.</summary>
    public long Offset { get; init; }

    /// <summary>How long the span is on the image (may be larger than the volume it holds).</summary>
    public long Length { get; init; }

    /// <summary>"GPT", "MBR", or null for a volume that was found by the scan.</summary>
    public string? Table { get; init; }

    /// <summary>The listing number within the table/volume.</summary>
    public int? Number { get; init; }

    /// <summary>The boot sector of the file system found there, or null.</summary>
    public BootInfo? Boot { get; init; }

    /// <summary>The partition starts at the backup boot sector (the real one is damaged).</summary>
    public bool FromBackup { get; init; }

    /// <summary>The volume continues past the end of the image.</summary>
    public bool Truncated { get; init; }

    /// <summary>A warning for the user (shown in the list).</summary>
    public string? Note { get; set; }

    /// <summary>This is the whole container (not a partition).</summary>
    public bool IsWholeVolume { get; init; }

    /// <summary>The type named by the partition table.</summary>
    public string TypeName { get; init; } = "";

    /// <summary>
    /// Only Deep produces entries with no table that are not the whole-volume entry.
    /// </summary>
    public bool IsLost => Table == null && !IsWholeVolume;
    public bool CanOpen => Boot != null;

    /// <summary>The listing line: "GPT #2 at 2048 (…) NTFS".</summary>
    public string Describe() =>
        $"{(IsWholeVolume ? "Volume" : IsLost ? "Lost" : $"{Table} #{Number}")} at {Offset / 512} ({DriveCatalog.FormatSize(Length)}) {Boot?.KindName ?? TypeName}"
        + (FromBackup ? " [backup boot sector]" : "")
        + (Note != null ? " — " + Note : "");

    /// <summary>A source confined to the volume: the size from its boot sector when known, else the span.</summary>
    public ByteSource OpenVolume(ByteSource disk) =>
        new SliceSource(disk, Offset, Boot?.VolumeBytes ?? Length, $"{disk.Name} @ {Offset}");
}

/// <summary>Finds the volumes on a disk by the file system's own boot sector, and reads the partition tables for names and layout.</summary>
public static class PartitionScanner
{
    /// <summary>
    /// Maps GPT type GUIDs to readable names; Gpt shows any other GUID as its own text.
    /// </summary>
    private static readonly Dictionary<Guid, string> GptTypes = new()
    {
        [Guid.Parse("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7")] = "Basic data",
        [Guid.Parse("C12A7328-F81F-11D2-BA4B-00A0C93EC93B")] = "EFI System",
        [Guid.Parse("E3C9E316-0B5C-4DB8-817D-F92DF00215AE")] = "Microsoft reserved",
        [Guid.Parse("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC")] = "Windows recovery",
        [Guid.Parse("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3")] = "Windows dynamic disk (metadata)",
        [Guid.Parse("AF9B60A0-1431-4F62-BC68-3311714A69AD")] = "Windows dynamic disk (data)",
        [Guid.Parse("E75CAF8F-F680-4CEE-AFA3-B001E56EFC2D")] = "Storage Spaces",
        [Guid.Parse("0FC63DAF-8483-4772-8E79-3D69D8477DE4")] = "Linux",
        [Guid.Parse("0657FD6D-A4AB-43C4-84E5-0933C84B4F4F")] = "Linux swap",
        [Guid.Parse("E6D6D379-F507-44C2-A23C-238F2A3DF928")] = "Linux LVM",
        [Guid.Parse("48465300-0000-11AA-AA11-00306543ECAC")] = "macOS HFS+",
        [Guid.Parse("7C3457EF-0000-11AA-AA11-00306543ECAC")] = "macOS APFS",
    };

    /// <summary>Instant scan: the partition table plus the boot sector (or its backup copy) of each span.</summary>
    public static List<FoundPartition> Quick(ByteSource disk)
    {
        List<FoundPartition> result = new();
        byte[] sector0 = new byte[512];
        // An image shorter than one sector yields an empty list.
        if (disk.Read(0, sector0) < 512) return result;

        // A volume starting at sector 0 (a partition-less image).
        FoundPartition? whole = Probe(disk, 0, disk.Length);
        // Probe also accepts a backup copy, so sector 0 must itself parse as a boot sector before
        // the image is treated as one partition-less volume.
        if (whole != null && BootSector.Parse(sector0) != null)
        {
            result.Add(new FoundPartition { Offset = 0, Length = whole.Length, Boot = whole.Boot,
                FromBackup = whole.FromBackup, Truncated = whole.Truncated, IsWholeVolume = true });
            return result;
        }

        bool protective = false;
        if (sector0[510] == 0x55 && sector0[511] == 0xAA)
        {
            result.AddRange(Mbr(disk, sector0, out protective));
        }
        // The GPT is read when the MBR has a 0xEE protective entry or yields nothing, which
        // includes a sector 0 without the 0x55AA signature.
        if (protective || result.Count == 0) result.AddRange(Gpt(disk));
        return result;
    }

    private static List<FoundPartition> Mbr(ByteSource disk, byte[] sector0, out bool protective)
    {
        List<FoundPartition> list = new();
        protective = false;
        int number = 0;
        var entries = Entries(sector0);
        // Any 0xEE entry marks the whole MBR as protective: none of its entries are listed.
        if (entries.Any(e => e.type == 0xEE)) { protective = true; return list; }
        foreach (var (type, start, sectors) in entries)
        {
            if (IsExtended(type)) { Extended(disk, start, list, ref number); continue; }
            number++;
            // MBR starts and sizes are counted in 512-byte sectors, whatever the image's own
            // sector size.
            list.Add(Listed(disk, "MBR", number, start * 512, sectors * 512, MbrTypeName(type)));
        }
        return list;
    }

    /// <summary>
    /// Reads the four 16-byte entries at offset 446, skipping those with type 0, zero sectors, or a
    /// status byte other than 0 or 0x80. Start and count are unsigned 32-bit values held as long,
    /// so the ×512 products do not overflow.
    /// </summary>
    private static List<(byte type, long start, long sectors)> Entries(byte[] s)
    {
        List<(byte, long, long)> entries = new();
        for (int i = 0; i < 4; i++)
        {
            int p = 446 + i * 16;
            byte type = s[p + 4];
            long start = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(p + 8));
            long sectors = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(p + 12));
            if (type == 0 || sectors == 0 || (s[p] != 0 && s[p] != 0x80)) continue;
            entries.Add((type, start, sectors));
        }
        return entries;
    }

    private static bool IsExtended(byte type) => type is 0x05 or 0x0F or 0x85;

    /// <summary>
    /// Walks the chain of extended boot records breadth-first. Nested links are relative to the
    /// outermost extended start, while data entries are relative to the record holding them. For
    /// example, a record at sector 2048 listing start 63 gives a partition at sector 2111. The seen
    /// set stops loops, and 256 records cap the walk.
    /// </summary>
    private static void Extended(ByteSource disk, long extendedStart, List<FoundPartition> list, ref int number)
    {
        HashSet<long> seen = new();
        Queue<long> links = new(); links.Enqueue(extendedStart);
        byte[] ebr = new byte[512];
        while (links.Count > 0 && seen.Count < 256)
        {
            long link = links.Dequeue();
            if (!seen.Add(link) || disk.Read(link * 512, ebr) < 512 || ebr[510] != 0x55 || ebr[511] != 0xAA) continue;
            foreach (var (type, start, sectors) in Entries(ebr))
            {
                if (IsExtended(type)) { links.Enqueue(extendedStart + start); continue; }
                number++;
                list.Add(Listed(disk, "MBR", number, (link + start) * 512, sectors * 512, MbrTypeName(type)));
            }
        }
    }

    /// <summary>
    /// Always appends the hex code: 0x07 gives "NTFS / exFAT (0x07)" and 0x99 gives "Type 0x99
    /// (0x99)".
    /// </summary>
    private static string MbrTypeName(byte type) => type switch
    {
        0x01 => "FAT12",
        0x04 or 0x06 or 0x0E or 0x14 or 0x16 or 0x1E => "FAT16",
        0x0B or 0x0C or 0x1B or 0x1C => "FAT32",
        0x07 or 0x17 => "NTFS / exFAT",
        0x27 => "Windows recovery",
        0x42 => "Windows dynamic disk",
        0x82 => "Linux swap",
        0x83 => "Linux",
        0x8E => "Linux LVM",
        0xA5 or 0xA6 or 0xA9 => "BSD",
        0xAF => "macOS HFS+",
        0xEF => "EFI System",
        0xFD => "Linux RAID",
        _ => $"Type 0x{type:X2}"
    } + $" (0x{type:X2})";

    private static List<FoundPartition> Gpt(ByteSource disk)
    {
        // The header sits at LBA 1, or as a backup at the last LBA; the image's own sector size
        // is tried first, then 512 and 4096.
        foreach (int sector in new[] { disk.SectorSize, 512, 4096 }.Distinct())
        {
            // disk.Length / sector - 1 is the last whole sector, where the backup header lies.
            foreach (long headerLba in new long[] { 1, disk.Length / sector - 1 })
            {
                byte[] header = new byte[sector];
                // 92 bytes cover every header field read below.
                if (disk.Read(headerLba * sector, header) < 92) continue;
                if (!header.AsSpan(0, 8).SequenceEqual("EFI PART"u8)) continue;
                long entriesLba = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(72));
                int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80));
                int entrySize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(84));
                // The bounds keep a damaged header from demanding a huge table; the largest
                // accepted is 4096 entries of 4096 bytes, 16 MiB.
                if (count <= 0 || count > 4096 || entrySize < 128 || entrySize > 4096) continue;

                byte[] table = new byte[count * entrySize];
                disk.Read(entriesLba * sector, table);

                List<FoundPartition> list = new();
                for (int i = 0; i < count; i++)
                {
                    var entry = table.AsSpan(i * entrySize, entrySize);
                    Guid type = new(entry[..16]);
                    // An empty type marks an unused slot; numbers still follow slot positions, so
                    // slot 5 is #5 even when earlier slots are empty.
                    if (type == Guid.Empty) continue;
                    long start = BinaryPrimitives.ReadInt64LittleEndian(entry[32..]);
                    long end = BinaryPrimitives.ReadInt64LittleEndian(entry[40..]);
                    if (start <= 0 || end < start) continue;
                    // The name is 72 bytes of UTF-16LE at offset 56, padded with zeros.
                    string name = Encoding.Unicode.GetString(entry[56..128]).TrimEnd('\0');
                    string label = GptTypes.TryGetValue(type, out string? known) ? known : type.ToString();
                    var item = Listed(disk, "GPT", i + 1, start * sector, (end - start + 1) * sector, name.Length > 0 ? $"{label} \"{name}\"" : label);
                    // A header found at the last LBA means the primary at LBA 1 was unreadable or
                    // listed nothing.
                    if (headerLba != 1) item.Note = AddNote(item.Note, "Listed only in the backup GPT (the primary one is damaged)");
                    list.Add(item);
                }
                // The first header whose table lists anything wins; for each sector size the
                // primary is tried before the backup.
                if (list.Count > 0) return list;
            }
        }
        return new();
    }

    private static string? AddNote(string? note, string more) => note == null ? more : note + "; " + more;

    /// <summary>
    /// Keeps the table's offset and length even when the boot sector states a different size. With
    /// no file system found, the note depends on whether the type looks like a Windows one, and
    /// Truncated falls back to whether the table span overruns the image.
    /// </summary>
    private static FoundPartition Listed(ByteSource disk, string table, int number, long offset, long length, string typeName)
    {
        FoundPartition? probed = Probe(disk, offset, length);
        return new FoundPartition
        {
            Offset = offset,
            Length = length,
            Table = table,
            Number = number,
            TypeName = typeName,
            Boot = probed?.Boot,
            FromBackup = probed?.FromBackup ?? false,
            Truncated = probed?.Truncated ?? offset + length > disk.Length,
            Note = probed == null
                ? (IsWindowsType(typeName) ? "No readable NTFS, FAT or exFAT file system at its start; try the deep scan" : "Not a Windows file system")
                : null
        };
    }

    /// <summary>
    /// A plain text test on the type name: "FAT32 (0x0C)" or "Basic data" match, while "Linux
    /// (0x83)" does not.
    /// </summary>
    private static bool IsWindowsType(string typeName) =>
        typeName.Contains("FAT") || typeName.Contains("NTFS") || typeName.StartsWith("Basic data") || typeName.StartsWith("EFI");

    /// <summary>Boot sector at the start of the span; failing that, a backup copy at its end or 6 or 12 sectors in.</summary>
    private static FoundPartition? Probe(ByteSource disk, long offset, long length)
    {
        byte[] sector = new byte[512];
        disk.Read(offset, sector);
        if (BootSector.Parse(sector) is { } boot && Check(disk, offset, boot)) return Make(disk, offset, boot, false);
        // A backup copy is sought at the span's last sector and 6 or 12 sectors in, for both 512-
        // and 4096-byte sectors. It is accepted only if its BackupSector field points back to the
        // span's start, e.g. a copy at offset+3072 with BackupSector 6 and 512-byte sectors.
        foreach (int stride in new[] { 512, 4096 })
            foreach (long candidate in new[] { offset + length - stride, offset + 6L * stride, offset + 12L * stride })
            {
                // candidate <= offset rules out spans too short for the copy to lie past the
                // start.
                if (candidate <= offset || disk.Read(candidate, sector) < 512) continue;
                if (BootSector.Parse(sector) is not { } b) continue;
                if (candidate - b.BackupSector * b.BytesPerSector != offset || b.BackupSector <= 0) continue;
                if (Check(disk, offset, b)) return Make(disk, offset, b, true);
            }
        return null;
    }

    private static bool Check(ByteSource disk, long start, BootInfo boot)
    {
        // Confirms a parsed boot sector by matching CheckBytes at either of its two offsets from
        // the volume start; a negative offset is not tried, and a start outside the image fails at
        // once.
        if (start < 0 || start >= disk.Length) return false;
        byte[] buffer = new byte[boot.CheckBytes.Length];
        foreach (long at in new[] { boot.CheckOffset, boot.CheckOffset2 })
            if (at >= 0 && disk.Read(start + at, buffer) == buffer.Length && buffer.AsSpan().SequenceEqual(boot.CheckBytes))
                return true;
        return false;
    }

    /// <summary>
    /// Length comes from the boot sector's volume size, not from any table span.
    /// </summary>
    private static FoundPartition Make(ByteSource disk, long offset, BootInfo boot, bool fromBackup) => new()
    {
        Offset = offset,
        Length = boot.VolumeBytes,
        Boot = boot,
        FromBackup = fromBackup,
        Truncated = offset + boot.VolumeBytes > disk.Length
    };

    // ---------------------- Deep scan ----------------------

    /// <summary>Full scan: finds volumes without a usable partition table and notes how they relate to the listed ones.</summary>
    public static List<FoundPartition> Deep(ByteSource disk, IReadOnlyList<FoundPartition> known, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        List<(long pos, BootInfo boot)> candidates = new();
        // Reads 4 MiB at a time and parses only sectors ending in the 0x55AA signature.
        byte[] block = new byte[4 * 1024 * 1024];
        for (long pos = 0; pos < disk.Length; pos += block.Length)
        {
            ct.ThrowIfCancellationRequested();
            int read = disk.Read(pos, block);
            if (read <= 0) break;
            for (int i = 0; i + 512 <= read; i += 512)
            {
                if (block[i + 510] != 0x55 || block[i + 511] != 0xAA) continue;
                if (BootSector.Parse(block.AsSpan(i, 512)) is { } boot) candidates.Add((pos + i, boot));
            }
            // Reports the fraction scanned; on a 10 MiB image the first block reports 0.4 and the
            // last is clamped to 1.
            progress?.Report(Math.Min(disk.Length, pos + block.Length) / (double)disk.Length);
        }

        Dictionary<long, FoundPartition> found = new();
        foreach (var (pos, boot) in candidates)
        {
            // A head boot sector proves a volume here; a backup copy is the tail of one that starts elsewhere.
            if (Check(disk, pos, boot) && !found.ContainsKey(pos)) found[pos] = Make(disk, pos, boot, false);
            // Any copy may also be a backup: its BackupSector field gives where the head lies. For
            // example, pos 1,051,648 with BackupSector 6 and 512-byte sectors points at 1,048,576.
            long start = pos - boot.BackupSector * boot.BytesPerSector;
            if (boot.BackupSector > 0 && start >= 0 && !found.ContainsKey(start) && Check(disk, start, boot))
            {
                byte[] head = new byte[512];
                disk.Read(start, head);
                // Marked as from backup only when the head sector no longer parses.
                found[start] = Make(disk, start, boot, BootSector.Parse(head) == null);
            }
        }

        List<FoundPartition> result = new();
        foreach (FoundPartition item in found.Values.OrderBy(p => p.Offset))
        {
            // Offsets whose listed partition already has a working boot sector are dropped; a
            // listed one with a damaged boot sector is kept with a note.
            if (known.Any(k => k.Offset == item.Offset && k.Boot != null)) continue;
            FoundPartition? listed = known.FirstOrDefault(k => k.Offset == item.Offset);
            if (listed != null) item.Note = $"The listed partition #{listed.Number} starts here, but its boot sector is damaged";
            // A volume inside a working listed partition is noted as nested; otherwise, one that
            // encloses a listed partition's start is noted as overwritten by it.
            FoundPartition? owner = known.FirstOrDefault(k => k.Boot != null && item.Offset > k.Offset && item.Offset < k.Offset + k.Length);
            if (owner != null) item.Note = AddNote(item.Note, $"Inside partition #{owner.Number}: may be a disk image file stored there, or an older partition");
            else
            {
                FoundPartition? enclosed = known.FirstOrDefault(k => k.Boot != null && k.Offset > item.Offset && k.Offset < item.Offset + item.Length);
                if (enclosed != null) item.Note = AddNote(item.Note, $"An older partition: partition #{enclosed.Number} was made over it later, so many of its files may be overwritten");
            }
            result.Add(item);
        }
        return result;
    }
}
