using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BriroNor.Disk;
using BriroNor.Media.Sources;
using Xunit;

namespace BriroNor.Tests;

/// <summary>
/// Partitions, file systems and saving files, on disks made by mkfs.vfat, mtools, sfdisk and qemu-img, and on
/// the NTFS and exFAT volumes that data/make-images.sh made (they need FUSE mounts).
/// </summary>
public class DiskTests
{
    private static readonly string Data = Path.Combine(Here(), "data");
    private static readonly DateTime Stamp = new(2021, 5, 6, 7, 8, 10);

    [Theory]
    [InlineData("dos", "raw")]
    [InlineData("gpt", "raw")]
    [InlineData("dos", "fixed")]
    [InlineData("dos", "dynamic")]
    public void QuickFindsEachPartition(string table, string format)
    {
        var image = Disk(table);
        if (format != "raw")
        {
            // The same disk as a virtual disk, whose 2 MiB blocks split the file in the second partition.
            TestTools.Run("qemu-img", "convert", "-f", "raw", "-O", "vpc", "-o", "subformat=" + format, image, image + ".vhd");
            image += ".vhd";
        }
        using var disk = DiskImage.Open(image);
        var found = PartitionScanner.Quick(disk);

        var name = table == "gpt" ? "GPT" : "MBR";
        Assert.Equal([(1L << 20, name, 1, "P1"), (5L << 20, name, 2, "P2")],
            found.Select(p => (p.Offset, p.Table, p.Number ?? 0, p.Boot?.Label)));
        var fs = FileSystem.Open(found[1].OpenVolume(disk), found[1].Boot!);
        fs.Load();
        Assert.Equal(Blocks("part", 0, 300, 'x'), Read(fs, "/part.bin"));
    }

    [Fact]
    public void DeepFindsAPartitionWhoseEntryWasWiped()
    {
        var image = Disk("dos");
        // The extended partition's entry goes, and with it the logical partition inside.
        using (var file = File.OpenWrite(image))
        {
            file.Position = 446 + 16;
            file.Write(new byte[16]);
        }
        using var disk = DiskImage.Open(image);
        var quick = PartitionScanner.Quick(disk);

        var lost = Assert.Single(PartitionScanner.Deep(disk, quick));
        Assert.Equal("P1", Assert.Single(quick).Boot?.Label);
        Assert.Equal((5L << 20, true, "P2"), (lost.Offset, lost.IsLost, lost.Boot?.Label));
    }

    [Theory]
    [InlineData("fat12", "FAT12")]
    [InlineData("fat16", "FAT16")]
    [InlineData("fat32", "FAT32")]
    [InlineData("ntfs", "Test NTFS")]
    [InlineData("exfat", "Test exFAT")]
    public void LoadListsEveryFileAndFolder(string kind, string label)
    {
        using var disk = DiskImage.Open(Volume(kind));
        var fs = Load(disk);

        var expected = Expected(kind);
        var nodes = fs.Root.SelfAndDescendants().Skip(1).ToList();
        List<string> folders = ["/docs", "/docs/deep", "/docs/deep/deeper", "/spacer", .. kind == "ntfs" ? ["/packed"] : Array.Empty<string>()];
        Assert.Equal(label, fs.Label);
        Assert.Equal(folders.Order(), nodes.Where(n => n.IsDirectory).Select(n => n.Path).Order());
        Assert.Equal(expected.Keys.Order(), nodes.Where(n => !n.IsDirectory).Select(n => n.Path).Order());
        Assert.All(nodes, n =>
        {
            Assert.Equal(Time(kind), n.Modified);
            Assert.Equal(n.Path == "/Gone.txt", n.Deleted);
            Assert.False(n.MaybeOverwritten);
            if (!n.IsDirectory) Assert.Equal(expected[n.Path].Length, n.Size);
        });
        Assert.Equal((expected.Count, expected.Values.Sum(d => (long)d.Length), 1), (fs.FileCount, fs.FileBytes, fs.DeletedFileCount));
    }

    [Theory]
    [InlineData("fat12")]
    [InlineData("fat16")]
    [InlineData("fat32")]
    [InlineData("ntfs")]
    [InlineData("exfat")]
    public void SaveWritesTheChosenFilesByteForByte(string kind)
    {
        using var disk = DiskImage.Open(Volume(kind));
        var fs = Load(disk);
        var folder = TestTools.TempFolder();
        RecoveryProgress? last = null;

        var result = FileRecovery.Save(fs, Files(fs), folder, null, new OnReport(p => last = p), default);

        var expected = Expected(kind);
        var bytes = expected.Values.Sum(d => (long)d.Length);
        Assert.Equal((expected.Count, 0, bytes), (result.Saved, result.Failed, result.Bytes));
        Assert.Equal(new RecoveryProgress(expected.Count, expected.Count, bytes, bytes, ""), last);
        Assert.Equal(expected.Count, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);
        foreach (var (path, data) in expected)
        {
            Assert.True(data.AsSpan().SequenceEqual(File.ReadAllBytes(folder + path)), path);
            Assert.Equal(Time(kind), File.GetLastWriteTime(folder + path));
        }
    }

    [Theory]
    // The table's own record (0) says its data holds 512 records, but its runs map only the 91 there are.
    [InlineData(0, 0x30, 512 * 1024)]
    // readme.txt's data, held in its record (69), says it is 18 bytes long: shorter than its own header.
    [InlineData(69, 4, 18)]
    public void LoadListsEachFileOfADamagedNtfsTableOnce(int record, int field, int value)
    {
        var image = Volume("ntfs");
        var bytes = File.ReadAllBytes(image);
        BitConverter.GetBytes(value).CopyTo(bytes, Attribute(bytes, record, 0x80) + field);
        File.WriteAllBytes(image, bytes);
        using var disk = DiskImage.Open(image);

        var fs = Load(disk);

        Assert.Equal(Expected("ntfs").Keys.Order(), Files(fs).Select(n => n.Path).Order());
    }

    [Fact]
    public void ReadLeavesZerosWhereAPieceOfAnNtfsFileIsMissing()
    {
        var image = Volume("ntfs");
        var bytes = File.ReadAllBytes(image);
        // large.bin (record 71) has 8 runs of 32 clusters. Its runs now end after the first, and free record 16 becomes
        // its extension (base record 71) with a copy of its data attribute starting at cluster 64: clusters 32 to 63 are lost.
        int data = Attribute(bytes, 71, 0x80), piece = Attribute(bytes, 16, 0x10);
        Array.Copy(bytes, data, bytes, piece, 96);
        bytes[data + 64 + 4] = 0;
        bytes[Record(bytes, 16) + 0x20] = 71;
        bytes[piece + 0x10] = 64;
        // The piece's runs begin with the third run, given with its absolute cluster 4207, and go on as they were.
        bytes[piece + 0x20] = 64 + 6;
        new byte[] { 0x21, 0x20, 0x6F, 0x10 }.CopyTo(bytes, piece + 64 + 6);
        File.WriteAllBytes(image, bytes);
        using var disk = DiskImage.Open(image);

        var fs = Load(disk);

        Assert.Equal([.. Blocks("large", 0, 4, 'L'), .. new byte[4 * 4096], .. Blocks("large", 8, 24, 'L')], Read(fs, "/docs/large.bin"));
        Assert.NotNull(Node(fs, "/docs/large.bin").Problem);
    }

    [Fact]
    public void SaveWritesAtMostTheLimitOfEachFolder()
    {
        var files = Enumerable.Range(1, 30).ToDictionary(i => $"/many/f{i:D2}.txt", i => Encoding.ASCII.GetBytes($"file {i}"));
        files["/docs/readme.txt"] = "Hello"u8.ToArray();
        using var disk = DiskImage.Open(Fat("12", files));
        var fs = Load(disk);
        var folder = TestTools.TempFolder();

        var result = FileRecovery.Save(fs, Files(fs), folder, 25, null, default);

        Assert.Equal((26, 5), (result.Saved, result.SkippedByLimit));
        Assert.Equal(25, Directory.GetFiles(folder + "/many").Length);
        Assert.True(File.Exists(folder + "/docs/readme.txt"));
    }

    [Fact]
    public void SaveKeepsExistingFilesAndMakesNamesSafe()
    {
        using var disk = DiskImage.Open(Volume("fat12"));
        var fs = Load(disk);
        var folder = TestTools.TempFolder();
        Directory.CreateDirectory(folder + "/docs");
        File.WriteAllText(folder + "/docs/readme.txt", "mine");
        // Names a damaged entry could carry, which would leave the folder or not be a name at all.
        FsNode up = new("..", false), slash = new("a/b", false);
        fs.Root.Add(up);
        fs.Root.Add(slash);

        var result = FileRecovery.Save(fs, [Node(fs, "/docs/readme.txt"), up, slash], folder, null, null, default);

        Assert.Equal(3, result.Saved);
        Assert.Equal("mine", File.ReadAllText(folder + "/docs/readme.txt"));
        Assert.Equal(Expected("fat12")["/docs/readme.txt"], File.ReadAllBytes(folder + "/docs/readme (2).txt"));
        Assert.True(File.Exists(folder + "/_") && File.Exists(folder + "/a_b"));
    }

    [Fact]
    public void SaveCountsAFileThatCannotBeReadAndGoesOn()
    {
        var image = Volume("ntfs");
        using var disk = DiskImage.Open(image);
        var fs = Load(disk);
        // readme.txt is held in its file record; once loaded, that record loses its signature and cannot be read back.
        var bytes = File.ReadAllBytes(image);
        var record = Enumerable.Range(0, bytes.Length / 1024).Select(i => i * 1024)
            .First(at => bytes.AsSpan(at, 4).SequenceEqual("FILE"u8) && bytes.AsSpan(at, 1024).IndexOf("Hello from"u8) >= 0);
        using (var file = File.Open(image, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
            file.Position = record;
            file.Write(new byte[4]);
        }
        var folder = TestTools.TempFolder();

        var result = FileRecovery.Save(fs, Files(fs), folder, null, null, default);

        Assert.Equal((Expected("ntfs").Count - 1, 1), (result.Saved, result.Failed));
        Assert.StartsWith("/docs/readme.txt: ", Assert.Single(result.Errors));
        Assert.False(File.Exists(folder + "/docs/readme.txt"));
        Assert.True(File.Exists(folder + "/docs/large.bin"));
    }

    [Fact]
    public void SaveStopsWhenTheDestinationIsFull()
    {
        using var disk = DiskImage.Open(Volume("exfat"));
        var fs = Load(disk);
        var folder = TestTools.TempFolder();
        TestTools.Run("mount", "-t", "tmpfs", "-o", "size=64k", "tmpfs", folder);
        try
        {
            Assert.Throws<IOException>(() => FileRecovery.Save(fs, Files(fs), folder, null, null, default));
            // The files before large.bin are whole; large.bin, cut short, is gone.
            Assert.True(File.Exists(folder + "/docs/readme.txt"));
            Assert.False(File.Exists(folder + "/docs/large.bin"));
        }
        finally
        {
            TestTools.Run("umount", folder);
        }
    }

    [Fact]
    public void StopEndsTheSaveAndRemovesTheUnfinishedFile()
    {
        using var disk = DiskImage.Open(Volume("fat12"));
        var fs = Load(disk);
        var folder = TestTools.TempFolder();
        using var stop = new CancellationTokenSource();

        Assert.Throws<OperationCanceledException>(() =>
            FileRecovery.Save(fs, [Node(fs, "/docs/large.bin")], folder, null, new OnReport(_ => stop.Cancel()), stop.Token));

        Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
    }

    // ------------------------------ helpers ------------------------------

    /// <summary>Opens an image without a partition table as the program does: the whole volume, mounted and loaded.</summary>
    private static FileSystem Load(ByteSource disk)
    {
        var part = Assert.Single(PartitionScanner.Quick(disk));
        Assert.True(part.IsWholeVolume);
        var fs = FileSystem.Open(part.OpenVolume(disk), part.Boot!);
        fs.Load();
        return fs;
    }

    private static List<FsNode> Files(FileSystem fs) => fs.Root.SelfAndDescendants().Where(n => !n.IsDirectory).ToList();

    private static FsNode Node(FileSystem fs, string path) => fs.Root.SelfAndDescendants().Single(n => n.Path == path);

    private static byte[] Read(FileSystem fs, string path)
    {
        var output = new MemoryStream();
        fs.CopyTo(Node(fs, path), output);
        return output.ToArray();
    }

    /// <summary>Where file record NUMBER lies in the NTFS image, whose clusters are 512 bytes and records 1024.</summary>
    private static int Record(byte[] image, int number) => BitConverter.ToInt32(image, 0x30) * 512 + number * 1024;

    /// <summary>Where the first attribute of the type lies in file record NUMBER of the NTFS image.</summary>
    private static int Attribute(byte[] image, int number, int type)
    {
        var at = Record(image, number);
        at += BitConverter.ToUInt16(image, at + 0x14);
        while (BitConverter.ToInt32(image, at) != type) at += BitConverter.ToInt32(image, at + 4);
        return at;
    }

    /// <summary>Blocks of 4096 bytes, each "NAME NNNNN" and filler, as make-images.sh writes them.</summary>
    private static byte[] Blocks(string name, int first, int count, char fill) =>
        Enumerable.Range(first, count).SelectMany(i => Encoding.ASCII.GetBytes($"{name,-5} {i:D5}\n" + new string(fill, 4084))).ToArray();

    /// <summary>What each volume holds, by path; Gone.txt is deleted.</summary>
    private static Dictionary<string, byte[]> Expected(string kind)
    {
        var files = new Dictionary<string, byte[]>
        {
            ["/docs/readme.txt"] = "Hello from the test volume.\n"u8.ToArray(),
            ["/docs/deep/deeper/nested.txt"] = Blocks("nest", 0, 3, 'n'),
            ["/docs/large.bin"] = Blocks("large", 0, 32, 'L'),
            ["/Gone.txt"] = Blocks("gone", 0, 5, 'g'),
        };
        for (var k = 1; k <= 8; k++) files[$"/spacer/{k}"] = Blocks("pad", 0, 1, 'p');
        if (kind == "ntfs")
            files["/packed/text.txt"] = [.. Blocks("text", 0, 6, 't'),
                .. Enumerable.Range(1, 256).SelectMany(i => SHA256.HashData(Encoding.ASCII.GetBytes($"{i}"))), .. Blocks("text", 6, 6, 't')];
        return files;
    }

    // NTFS keeps UTC and shows local time; FAT keeps local time, and the exFAT volume was written in UTC.
    private static DateTime Time(string kind) => kind == "ntfs" ? DateTime.SpecifyKind(Stamp, DateTimeKind.Utc).ToLocalTime() : Stamp;

    private static string Volume(string kind)
    {
        if (!kind.StartsWith("fat")) return Unpack(kind + ".img");
        var image = Fat(kind[3..], Expected(kind));
        TestTools.Run("mdel", "-i", image, "::/Gone.txt");
        return image;
    }

    /// <summary>A FAT volume of 512-byte clusters holding the files, all stamped with <see cref="Stamp"/>.</summary>
    private static string Fat(string bits, Dictionary<string, byte[]> files)
    {
        var folder = TestTools.TempFolder();
        var source = Path.Combine(folder, "files");
        foreach (var (path, data) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(source + path)!);
            File.WriteAllBytes(source + path, data);
        }
        foreach (var path in Directory.GetFileSystemEntries(source, "*", SearchOption.AllDirectories)) File.SetLastWriteTime(path, Stamp);
        var image = Path.Combine(folder, "fat.img");
        var size = bits switch { "12" => "1440", "16" => "8192", _ => "34816" };
        TestTools.Run("mkfs.vfat", "-C", image, size, "-F", bits, "-s", "1", "-n", "FAT" + bits);
        TestTools.Run("mcopy", ["-s", "-m", "-i", image, .. Directory.GetFileSystemEntries(source), "::/"]);
        return image;
    }

    /// <summary>A 16 MiB disk with FAT volumes P1 at 1 MiB and P2 at 5 MiB (in MBR, a logical partition), P2 holding part.bin.</summary>
    private static string Disk(string table)
    {
        var image = Path.Combine(TestTools.TempFolder(), "disk.img");
        using (var file = File.Create(image)) file.SetLength(16 << 20);
        var layout = table == "gpt"
            ? @"label: gpt\nstart=2048, size=4096\nstart=10240, size=4096\n"
            : @"label: dos\nstart=2048, size=4096, type=6\nstart=8192, size=16384, type=5\nstart=10240, size=4096, type=6\n";
        TestTools.Run("sh", "-c", $"printf '{layout}' | sfdisk -q '{image}'");
        TestTools.Run("mkfs.vfat", "--offset", "2048", "-n", "P1", image, "2048");
        TestTools.Run("mkfs.vfat", "--offset", "10240", "-n", "P2", image, "2048");
        var part = Path.Combine(Path.GetDirectoryName(image)!, "part.bin");
        File.WriteAllBytes(part, Blocks("part", 0, 300, 'x'));
        TestTools.Run("mcopy", "-i", image + "@@5M", part, "::/");
        return image;
    }

    private static string Unpack(string name)
    {
        var path = Path.Combine(TestTools.TempFolder(), name);
        using var packed = new GZipStream(File.OpenRead(Path.Combine(Data, name + ".gz")), CompressionMode.Decompress);
        using var file = File.Create(path);
        packed.CopyTo(file);
        return path;
    }

    private static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

    private sealed class OnReport(Action<RecoveryProgress> report) : IProgress<RecoveryProgress>
    {
        public void Report(RecoveryProgress value) => report(value);
    }
}
