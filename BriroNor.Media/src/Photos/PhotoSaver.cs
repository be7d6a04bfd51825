/*
 * Copies each found photo's byte range from the source into its own file, placed in a subfolder
 * per format and named by capture time or id. Save takes at most limit photos in list order. It
 * stamps each file's write time with the capture time when there is one. It carries on past
 * per-file I/O or access errors, keeping up to 500 warnings, but rethrows a disk-full error.
 * UniquePath shares one case-insensitive name set across the run, so no two photos are written to
 * the same path.
 */
using BriroNor.Media.Sources;

namespace BriroNor.Media.Photos;

/// <summary>Where recovered photos go and what came of it.</summary>
public sealed record SaveResult(int Saved, int Failed, int SkippedByLimit, long Bytes,
    string Folder, IReadOnlyList<string> Warnings);

/// <summary>
/// Writes found photos out as named files.
/// </summary>
public static class PhotoSaver
{
    /// <summary>
    /// True when <paramref name="folder"/> is on the drive the photos are read from.
    /// </summary>
    public static bool IsOnSource(ByteSource source, string folder) =>
        DriveCatalog.IsOnSource(source, folder);

    public static SaveResult Save(ByteSource source, IReadOnlyList<FoundPhoto> photos,
                                  string folder, int? limit = null,
                                  IProgress<(int Done, int Total)> progress = null,
                                  CancellationToken ct = default)
    {
        // The check runs before any folder or file is created.
        if (IsOnSource(source, folder))
            throw new System.IO.IOException("Choose a folder on another drive. Saving to the drive " +
                "being recovered could overwrite the lost pictures.");
        Directory.CreateDirectory(folder);
        // A null limit takes every photo; the rest are reported as SkippedByLimit.
        var chosen = photos.Take(limit ?? int.MaxValue).ToList();
        var warnings = new List<string>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int saved = 0, failed = 0, done = 0;
        long bytes = 0;
        var buffer = new byte[1 << 20];
        foreach (var photo in chosen)
        {
            ct.ThrowIfCancellationRequested();
            string sub = Path.Combine(folder, FolderName(photo));
            string path = UniquePath(sub, BaseName(photo), photo.Extension, names);
            try
            {
                Directory.CreateDirectory(sub);
                using (var output = new FileStream(path, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                {
                    // A short read advances by what it returned; a read of zero or less becomes an
                    // IOException, so the photo counts as failed.
                    long left = photo.Length, at = 0;
                    while (at < left)
                    {
                        int want = (int)Math.Min(buffer.Length, left - at);
                        int got = source.Read(photo.Offset + at, buffer.AsSpan(0, want));
                        if (got <= 0) throw new IOException("The drive could not be read at this position.");
                        output.Write(buffer, 0, got);
                        at += got;
                    }
                }
                if (photo.Taken is { } t) File.SetLastWriteTime(path, t);
                saved++;
                bytes += photo.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                if (warnings.Count < 500) warnings.Add(Path.GetFileName(path) + ": " + ex.Message);
                // Disk full would fail every later photo too, so the run stops after recording it.
                if (IsDiskFull(ex)) throw;
            }
            // Progress also counts failed photos, so Done reaches Total.
            progress?.Report((++done, chosen.Count));
        }
        return new SaveResult(saved, failed, photos.Count - chosen.Count, bytes, folder, warnings);
    }

    private static string FolderName(FoundPhoto p) =>
        p.Format == "TIFF / RAW" ? p.Extension.TrimStart('.').ToUpperInvariant() : p.Format;

    private static string BaseName(FoundPhoto p) =>
        p.Taken is { } t ? $"{t:yyyy-MM-dd HH.mm.ss}" : $"Photo {p.Id:000000}";

    private static string UniquePath(string folder, string name, string ext, HashSet<string> used)
    {
        string path = Path.Combine(folder, name + ext);
        // Repeats start at 2, giving "name (2).jpg".
        for (int n = 2; !used.Add(path) || File.Exists(path); n++)
            path = Path.Combine(folder, $"{name} ({n}){ext}");
        return path;
    }

    private static bool IsDiskFull(Exception ex) =>
        (ex.HResult & 0xFFFF) is 39 or 112;   // HANDLE_DISK_FULL / DISK_FULL
}
