/*
 * Recognises a boot sector as NTFS, exFAT or FAT12/16/32 and turns its fields into a BootInfo.
 * Parse checks the signature and picks a reader by the name at bytes 3–10. Each reader validates
 * the geometry and returns null on any inconsistency, so Parse returns null for anything it cannot
 * accept. Results also carry a backup sector and an offset paired with expected bytes.
 */
using System.Buffers.Binary;
using System.Text;

namespace BriroNor.Disk;

public static class BootSector
{
    public static BootInfo? Parse(ReadOnlySpan<byte> s)
    {
        // Anything shorter than 512 bytes, or without 0x55 0xAA at bytes 510–511, is rejected
        // before any field is read.
        if (s.Length < 512 || s[510] != 0x55 || s[511] != 0xAA) return null;
        if (s.Slice(3, 8).SequenceEqual("NTFS    "u8)) return Ntfs(s);
        if (s.Slice(3, 8).SequenceEqual("EXFAT   "u8)) return ExFat(s);
        return Fat(s);
    }

    private static bool ValidSectorSize(int bps) => bps is 512 or 1024 or 2048 or 4096;

    private static BootInfo? Ntfs(ReadOnlySpan<byte> s)
    {
        int sectorSize = BinaryPrimitives.ReadUInt16LittleEndian(s[11..]);
        if (!ValidSectorSize(sectorSize)) return null;
        int spc = s[13];
        // Values above 128 are a power of two: 0xF4 (244) gives 1 << 12 = 4096 sectors per
        // cluster. The cluster must also be a power of two of at most 2 MiB (2 << 20 bytes).
        long cluster = spc <= 128 ? spc : 1L << (256 - spc);
        if (cluster == 0 || (cluster & (cluster - 1)) != 0 || cluster * sectorSize > 2 << 20) return null;
        long volSectors = BinaryPrimitives.ReadInt64LittleEndian(s[40..]);
        long mftLcn = BinaryPrimitives.ReadInt64LittleEndian(s[48..]);
        long mirrLcn = BinaryPrimitives.ReadInt64LittleEndian(s[56..]);
        long clusters = volSectors / cluster;
        // The MFT and its mirror must both start inside the volume, counted in clusters.
        if (volSectors <= 0 || mftLcn <= 0 || mftLcn >= clusters || mirrLcn <= 0 || mirrLcn >= clusters) return null;
        long rec = RecordSize(s[64], cluster * sectorSize);
        if (rec < 256 || rec > 65536) return null;
        // VolumeBytes reaches one sector past the recorded count, which is the sector BackupSector
        // points at.
        return new BootInfo(FsKind.Ntfs, sectorSize, cluster * sectorSize, (volSectors + 1) * sectorSize, "") {
            BackupSector = volSectors,
            CheckOffset = mftLcn * cluster * sectorSize, CheckOffset2 = mirrLcn * cluster * sectorSize,
            CheckBytes = "FILE"u8.ToArray(),
        };
    }

    /// <summary>
    /// A positive signed byte counts clusters, so 1 with 4096-byte clusters gives 4096. A negative
    /// one is a power of two in bytes, so 0xF6 (-10) gives 1024.
    /// </summary>
    public static long RecordSize(byte value, long clusterSize)
        => (sbyte)value > 0 ? value * clusterSize : 1L << -(sbyte)value;

    private static BootInfo? ExFat(ReadOnlySpan<byte> s)
    {
        int shift = s[108], spc = s[109];
        // A sector shift of 9..12 means 512..4096-byte sectors, and the shifts together may not
        // exceed 25, which caps clusters at 32 MiB.
        if (shift is < 9 or > 12 || spc > 25 - shift) return null;
        long volSectors = BinaryPrimitives.ReadInt64LittleEndian(s[72..]);
        uint fatOffset = BinaryPrimitives.ReadUInt32LittleEndian(s[80..]);
        uint heapOffset = BinaryPrimitives.ReadUInt32LittleEndian(s[88..]);
        uint clusters = BinaryPrimitives.ReadUInt32LittleEndian(s[92..]);
        uint root = BinaryPrimitives.ReadUInt32LittleEndian(s[96..]);
        if (volSectors <= 0 || fatOffset < 24 || heapOffset <= fatOffset || heapOffset >= volSectors
            || root < 2 || root > clusters + 1 || s[110] is not (1 or 2)) return null;
        return new BootInfo(FsKind.ExFat, 1 << shift, 1L << (shift + spc), volSectors << shift, "") {
            BackupSector = 12,
            CheckOffset = (long)fatOffset << shift,
            CheckBytes = [0xF8, 0xFF, 0xFF, 0xFF],
        };
    }

    private static BootInfo? Fat(ReadOnlySpan<byte> s)
    {
        // A FAT boot sector must start with an x86 jump opcode.
        if (s[0] is not 0xEB and not 0xE9) return null;
        int bps = BinaryPrimitives.ReadUInt16LittleEndian(s[11..]);
        int spc = s[13];
        int reserved = BinaryPrimitives.ReadUInt16LittleEndian(s[14..]);
        int fats = s[16];
        int root16 = BinaryPrimitives.ReadUInt16LittleEndian(s[17..]);
        long total16 = BinaryPrimitives.ReadUInt16LittleEndian(s[19..]);
        int media = s[21];
        long fatSize = BinaryPrimitives.ReadUInt16LittleEndian(s[22..]);
        long total = total16 != 0 ? total16 : BinaryPrimitives.ReadUInt32LittleEndian(s[32..]);
        bool big32 = fatSize == 0;
        if (big32) fatSize = BinaryPrimitives.ReadUInt32LittleEndian(s[36..]);
        if (!ValidSectorSize(bps) || spc == 0 || (spc & (spc - 1)) != 0 || reserved == 0
            || fats is not (1 or 2) || (media < 0xF8 && media != 0xF0) || total == 0 || fatSize == 0) return null;
        // Root entries are 32 bytes each, rounded up to whole sectors, so 512 entries on 512-byte
        // sectors take 32 sectors.
        long rootSectors = (root16 * 32L + bps - 1) / bps;
        long heap = reserved + fats * fatSize + rootSectors;
        if (heap >= total) return null;
        long clusters = (total - heap) / spc;
        // The type follows only from the data cluster count: 4084 clusters is FAT12, 4085 is FAT16
        // and 65525 is FAT32. The layout checked next must then agree with it.
        FsKind kind = clusters < 4085 ? FsKind.Fat12 : clusters < 65525 ? FsKind.Fat16 : FsKind.Fat32;
        if (kind == FsKind.Fat32) { if (!big32 || root16 != 0) return null; }
        else if (big32 || root16 == 0) return null;
        // A FAT that can't hold every cluster is bogus.
        long maxClusters = kind switch {
            FsKind.Fat12 => fatSize * bps * 2 / 3,
            FsKind.Fat16 => fatSize * bps / 2,
            _ => fatSize * bps / 4,
        };
        // The two extra entries cover the FAT slots that come before cluster 2.
        if (maxClusters < clusters + 2) return null;
        int labelOff = kind == FsKind.Fat32 ? 71 : 43;
        int sigOff = kind == FsKind.Fat32 ? 66 : 38;
        // The label is read only when the extended signature 0x29 is present.
        string label = s[sigOff] == 0x29 ? Encoding.Latin1.GetString(s.Slice(labelOff, 11)).Trim() : "";
        if (label == "NO NAME") label = "";
        // A backup position of 0 or of 32 and up is stored as 0.
        int backup = kind == FsKind.Fat32 ? BinaryPrimitives.ReadUInt16LittleEndian(s[50..]) : 0;
        return new BootInfo(kind, bps, (long)spc * bps, total * bps, label) {
            BackupSector = backup is > 0 and < 32 ? backup : 0,
            CheckOffset = (long)reserved * bps,
            CheckBytes = [(byte)media, 0xFF],
        };
    }
}
