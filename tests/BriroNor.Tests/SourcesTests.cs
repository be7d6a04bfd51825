/*
 * Tests the byte sources and the drive list. ImageFileSource reads are checked on a seeded random
 * file, a loop device is attached from such a file with losetup, and DriveCatalog's view of that
 * device and its partition is checked. Each test that attaches a device detaches it in a finally
 * block, so the device is freed even when an assertion fails.
 */
using BriroNor.Media.Sources;
using Xunit;

namespace BriroNor.Tests;

public class SourcesTests
{
    private static string Image(int size)
    {
        var path = Path.Combine(TestTools.TempFolder(), "disk.img");
        var bytes = new byte[size];
        // Seed 7 makes the bytes the same on every run, so reads can be compared with the file's
        // own bytes.
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Attaches the image as a loop device with its partitions.</summary>
    private static string Attach(string image)
    {
        // -f takes the first free loop device, --show prints its path and -P asks for its
        // partitions to be scanned. The printed path ends in a newline, hence Trim.
        var device = TestTools.Run("losetup", "-f", "--show", "-P", image).Trim();
        // A kernel without partition table support leaves the partitions to partx (which fails on
        // an image with no table).
        try { TestTools.Run("partx", "-u", device); }
        catch (InvalidOperationException) { }
        return device;
    }

    /// <summary>
    /// The cases are a whole read, a read inside the first sector, one crossing the 512-byte
    /// boundary, one clipped to the 10 bytes left after 990, and reads at or past the end, which
    /// return 0.
    /// </summary>
    [Theory]
    [InlineData(0, 1000, 1000)]
    [InlineData(3, 10, 10)]
    [InlineData(510, 4, 4)]
    [InlineData(990, 100, 10)]
    [InlineData(1000, 5, 0)]
    [InlineData(5000, 5, 0)]
    public void ReadIsClippedAtLengthAndUnalignedReadsGiveTheBytes(long offset, int length, int expected)
    {
        // 1000 bytes: the last sector is a short one.
        var path = Image(1000);
        using var source = new ImageFileSource(path);
        var buffer = new byte[length];
        Assert.Equal(expected, source.Read(offset, buffer));
        Assert.Equal(File.ReadAllBytes(path).Skip((int)offset).Take(expected), buffer.Take(expected));
    }

    [Fact]
    public void ListShowsAttachedImageAsWholeDiskAndItsPartition()
    {
        var image = Image(4 << 20);
        // This writes one partition at sector 2048, 2048 sectors long. With 512-byte sectors it
        // starts 1 MiB in and is 1 MiB long, the size checked below.
        TestTools.Run("sh", "-c", $"echo start=2048,size=2048 | sfdisk -q '{image}'");
        var device = Attach(image);
        try
        {
            var list = DriveCatalog.List();
            Assert.Contains(new DriveEntry(device, Path.GetFileName(device), DriveKind.WholeDisk, 4 << 20, "Disk · 4 MB"), list);
            // A loop device's partition is named by the device path with p and its number added.
            var part = Assert.Single(list, d => d.Id == device + "p1");
            Assert.Equal((DriveKind.Volume, 1L << 20), (part.Kind, part.Size));
        }
        finally { TestTools.Run("losetup", "-d", device); }
    }

    [Fact]
    public void DeviceReadsTheSameBytesAsTheImage()
    {
        var image = Image(1 << 20);
        var device = Attach(image);
        try
        {
            using var disk = new DeviceSource(device);
            using var file = new ImageFileSource(image);
            Assert.Equal((1L << 20, 0L), (disk.Length, disk.BadSectors));
            // The reads use odd offsets and lengths, one spans many sectors, and one starts 3
            // bytes before the end, where both sources must return the same clipped count.
            foreach (var (offset, length) in new[] { (0L, 4096), (1L, 1), (511L, 2), (1000L, 70000), (disk.Length - 3, 10) })
            {
                byte[] a = new byte[length], b = new byte[length];
                Assert.Equal(file.Read(offset, b), disk.Read(offset, a));
                Assert.Equal(b, a);
            }
        }
        finally { TestTools.Run("losetup", "-d", device); }
    }
}
