using BriroNor.Disk;
using BriroNor.Media.Photos;
using BriroNor.Media.Sources;

/// <summary>photos SOURCE FOLDER: finds the pictures on a drive or a disk image and saves them in FOLDER.</summary>
static class PhotoCommand
{
    public static int Run(string source, string folder)
    {
        try
        {
            // A listed drive is read from its device, also when named through a link (as under /dev/disk/by-id/);
            // anything else is a disk image file (a VHD is unwrapped).
            var drive = File.Exists(source) ? File.ResolveLinkTarget(source, true)?.FullName ?? source : source;
            using var input = DriveCatalog.List().Any(d => d.Id == drive) ? new DeviceSource(drive) : DiskImage.Open(source);

            var photos = new List<FoundPhoto>();
            new PhotoScanner(input).Scan(photo =>
            {
                photos.Add(photo);
                Console.WriteLine($"{photo.Format,-10} {photo.Extension,-5} at {photo.Offset,12}  {photo.Length,10} bytes  {photo.Dimensions}  {photo.Taken}");
            });
            Console.WriteLine($"{photos.Count} pictures found");

            var result = PhotoSaver.Save(input, photos, folder);
            Console.WriteLine($"{result.Saved} saved ({result.Bytes} bytes) in {result.Folder}, {result.Failed} failed");
            foreach (var warning in result.Warnings)
                Console.WriteLine(warning);
            return result.Failed == 0 ? 0 : 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidDataException)
        {
            // A source that cannot be read, or a folder on the drive being read, ends the run with the reason.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
