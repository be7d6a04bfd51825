/*
 * Tests the photo scanner and saver against raw disk images built in a temporary folder. Pictures
 * are made by ImageMagick or ffmpeg, and exiftool sets their dates. Each picture is laid into a
 * zero-filled image at a sector start. Image returns the offset it wrote each file at, so the
 * tests can match Scan's finds, in order, against known offsets, lengths, extensions, sizes and
 * dates. The first test then saves the finds and checks each saved file byte for byte.
 */
using BriroNor.Media.Photos;
using BriroNor.Media.Sources;
using Xunit;

namespace BriroNor.Tests;

public class PhotoTests
{
    /// <summary>A picture of random colours made by ImageMagick; returns its path.</summary>
    private static string Picture(string folder, string name, string size, params string[] options)
    {
        var path = Path.Combine(folder, name);
        TestTools.Run("convert", ["-size", size, "plasma:", .. options, path]);
        return path;
    }

    /// <summary>A raw image of zeros with the files written at sector starts, apart.</summary>
    private static (string Path, long[] Offsets) Image(string folder, params byte[][] files)
    {
        var image = new MemoryStream();
        var offsets = new long[files.Length];
        for (int i = 0; i < files.Length; i++)
        {
            // Rounds the length plus a 4096-byte gap up to a multiple of 512, so each file starts
            // on a sector boundary after at least 4096 zero bytes. From an empty stream the first
            // offset is (0+4096+511)/512*512 = 4096. After a 1000-byte file there, the stream is
            // 5096 long and the next offset is 9703/512*512 = 9216.
            image.SetLength((image.Length + 4096 + 511) / 512 * 512);
            image.Position = offsets[i] = image.Length;
            image.Write(files[i]);
        }
        // The last file is followed by 64 KiB of zeros rather than by the image's end.
        image.SetLength(image.Length + (64 << 10));
        var path = Path.Combine(folder, "disk.img");
        File.WriteAllBytes(path, image.ToArray());
        return (path, offsets);
    }

    private static List<FoundPhoto> Scan(ByteSource source)
    {
        var found = new List<FoundPhoto>();
        new PhotoScanner(source).Scan(found.Add);
        return found;
    }

    [Fact]
    public void ScanFindsEachPictureOnceAndSavesItWhole()
    {
        var folder = TestTools.TempFolder();
        (string Name, string Size, string Saved)[] pictures =
        [
            ("a.jpg", "320x240", "JPEG/2024-05-06 07.08.09.jpg"),
            ("b.png", "120x90", "PNG/Photo 000002.png"),
            ("c.gif", "160x120", "GIF/Photo 000003.gif"),
            ("d.bmp", "64x48", "BMP/Photo 000004.bmp"),
            ("e.tif", "100x80", "TIF/Photo 000005.tif"),
        ];
        foreach (var p in pictures)
            Picture(folder, p.Name, p.Size);
        TestTools.Run("exiftool", "-q", "-overwrite_original", "-DateTimeOriginal=2024:05:06 07:08:09", Path.Combine(folder, "a.jpg"));
        var files = pictures.Select(p => File.ReadAllBytes(Path.Combine(folder, p.Name))).ToArray();
        var (image, offsets) = Image(folder, files);

        using var source = new ImageFileSource(image);
        var found = Scan(source);
        // The finds must come in image order, one per picture, each with exactly the offset and
        // length its file was written with.
        Assert.Equal(pictures.Select((p, i) => (offsets[i], (long)files[i].Length, Path.GetExtension(p.Name), p.Size)),
            found.Select(f => (f.Offset, f.Length, f.Extension, $"{f.Width}x{f.Height}")));

        var output = Path.Combine(folder, "saved");
        // The expected names put each file in a folder by type. The dated JPEG is named by its
        // taken time, and the rest are named Photo with their place among the finds, counted from
        // 1.
        Assert.Equal(pictures.Length, PhotoSaver.Save(source, found, output).Saved);
        for (int i = 0; i < pictures.Length; i++)
            Assert.Equal(files[i], File.ReadAllBytes(Path.Combine(output, pictures[i].Saved)));
    }

    [Theory]
    [InlineData("convert -size 320x240 plasma: -interlace JPEG", "")]                          // progressive: scans with tables between them
    [InlineData("ffmpeg -v error -f lavfi -i testsrc=size=320x240 -frames:v 1 -slices 4", "")] // restart markers inside the scan
    [InlineData("convert -size 320x240 plasma:", "-ModifyDate=2021:02:03 04:05:06")]          // no DateTimeOriginal: the date is DateTime
    public void JpegIsMeasuredToItsEndOfImage(string make, string exif)
    {
        var folder = TestTools.TempFolder();
        var path = Path.Combine(folder, "a.jpg");
        var words = make.Split(' ');
        // The first word names the program and the rest are its arguments, with the output path
        // added last.
        TestTools.Run(words[0], [.. words[1..], path]);
        if (exif != "") TestTools.Run("exiftool", "-q", "-overwrite_original", exif, path);
        var jpeg = File.ReadAllBytes(path);
        var (image, offsets) = Image(folder, jpeg);

        using var source = new ImageFileSource(image);
        var photo = Assert.Single(Scan(source));
        // Taken is expected to be null when no EXIF is written. Otherwise it is the ModifyDate,
        // since that case has no DateTimeOriginal.
        Assert.Equal((offsets[0], (long)jpeg.Length, ".jpg", 320, 240, exif == "" ? null : new DateTime(2021, 2, 3, 4, 5, 6)),
            (photo.Offset, photo.Length, photo.Extension, photo.Width, photo.Height, photo.Taken));
    }

    [Fact]
    public void JpegWhoseEndNeverComesIsNotFound()
    {
        var folder = TestTools.TempFolder();
        var jpeg = File.ReadAllBytes(Picture(folder, "a.jpg", "320x240"));
        // Dropping the last two bytes removes the end-of-image marker a JPEG closes with, so the
        // picture never ends and nothing is reported.
        using var source = new ImageFileSource(Image(folder, jpeg[..^2]).Path);
        Assert.Empty(Scan(source));
    }

    /// <summary>
    /// A RAW file has no end of its own and runs to the next file's start; in an image that ends a
    /// few hundred bytes into a sector, with nothing after it, it runs to the image's end.
    /// </summary>
    [Fact]
    public async Task OpenEndedRawRunsToTheEndOfAnImageEndingInASector()
    {
        var folder = TestTools.TempFolder();
        var path = Picture(folder, "e.tif", "100x80");
        // A TIFF whose Make is OLYMPUS is expected to be found as an .orf RAW file.
        TestTools.Run("exiftool", "-q", "-overwrite_original", "-Make=OLYMPUS", path);
        var tiff = File.ReadAllBytes(path);
        // The image is 4096 zero bytes, then the TIFF padded to a sector multiple, then 300 more
        // bytes. A 30000-byte TIFF gives 4096 + 30208 + 300 = 34604 bytes and an expected length
        // of 30508.
        var bytes = new byte[4096 + (tiff.Length + 511) / 512 * 512 + 300];
        tiff.CopyTo(bytes, 4096);
        var image = Path.Combine(folder, "disk.img");
        File.WriteAllBytes(image, bytes);

        using var source = new ImageFileSource(image);
        // The scan runs on a worker task with a 60-second limit, so a scan that never stops fails
        // the test instead of hanging it.
        var photo = Assert.Single(await Task.Run(() => Scan(source)).WaitAsync(TimeSpan.FromSeconds(60)));
        Assert.Equal((4096L, bytes.Length - 4096L, ".orf"), (photo.Offset, photo.Length, photo.Extension));
    }
}
