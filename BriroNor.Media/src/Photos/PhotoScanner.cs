using System.Buffers.Binary;
using System.Collections.Frozen;
using BriroNor.Media.Sources;

namespace BriroNor.Media.Photos;

/// <summary>What a scan looks for.</summary>
public sealed class PhotoScanOptions
{
    /// <summary>Files smaller than this are the icons, emoji and UI sprites of the apps that lost the pictures - never what someone came back for.</summary>
    public long MinimumSize { get; init; } = 8 * 1024;

    /// <summary>What to look for; null = all of <see cref="PhotoFormat.All"/>.</summary>
    public IReadOnlySet<string>? Formats { get; init; }
}

/// <summary>Finds pictures anywhere in a byte source by their own files' start, ending and (where there is none) their own internal structure.</summary>
public sealed class PhotoScanner(ByteSource source, PhotoScanOptions? options = null)
{
    private const int ChunkSize = 4 * 1024 * 1024;
    private const int HeadSize = 32;

    private readonly ByteSource _source = source;
    private readonly PhotoScanOptions _options = options ?? new();
    private readonly PhotoFormat[] _formats = [.. PhotoFormat.All.Where(f => options?.Formats is null || options.Formats.Contains(f.Name))];

    /// <param name="found">Per file - as the file is complete, which usually means a long time after its start.</param>
    /// <returns>The number of files found.</returns>
    public int Scan(Action<FoundPhoto> found, IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        // Adjacent chunks overlap by one sector: a file starting at the last sector must still be offered its full header.
        var step = Math.Max(512, _source.SectorSize);
        // The extra sector past the chunk lets a head that starts near the end of the chunk be
        // read whole; offsets scanned stay below limit.
        var buffer = new byte[ChunkSize + step];
        var reader = new SourceReader(_source);
        var total = _source.Length;
        long position = 0;
        var count = 0;
        var lastReport = DateTime.MinValue;

        // Mind: position and buffered - a disk-sized "long" does not fit in one int32.
        while (position < total)
        {
            ct.ThrowIfCancellationRequested();

            // May return fewer bytes than asked near the end of the source; zero or less ends the
            // scan.
            var buffered = _source.Read(position, buffer);
            if (buffered <= 0)
                break;

            // Heads are taken only from the first ChunkSize bytes; the tail is there only to
            // complete them.
            var limit = Math.Min(buffered, ChunkSize);

            // Where the next chunk starts. Raised whenever a file is claimed that reaches past this chunk.
            long next = position + limit;

            // Files start at sector boundaries.
            for (int offset = 0; offset + HeadSize <= buffered && offset < limit; offset += step)
            {
                var head = new ReadOnlySpan<byte>(buffer, offset, HeadSize);

                // The cheap two-byte test runs first so that the format table is consulted only at
                // plausible starts.
                if (!MayBePicture(head))
                    continue;

                var signature = position + offset;

                // Each format bounds the reader to its own maximum length.
                foreach (var format in _formats)
                {
                    if (!format.Matches(head))
                        continue;

                    // Every format gets a fresh window starting at the signature, so a failed
                    // Measure leaves nothing behind for the next format.
                    reader.Reset(signature, format.MaxLength);
                    PhotoMeasure? measured;

                    try { measured = format.Measure(reader); }
                    catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException) { measured = null; }
                    if (measured is null || measured.Length <= 0)
                        continue;

                    // A format whose end cannot be computed reports an OpenEndLimit beyond its
                    // known length; the real length is then found by looking for the next file's
                    // start.
                    var length = measured.OpenEndLimit > measured.Length
                        ? OpenEnd(signature, measured.Length, measured.OpenEndLimit, step, ct)
                        : measured.Length;

                    // Undersized files are skipped but still claim their bytes below, so their
                    // insides are not scanned either.
                    if (length >= _options.MinimumSize)
                        found(new FoundPhoto(++count, signature, length, format.Name, measured.Extension, measured.Width, measured.Height, measured.Taken));

                    // Nothing that starts inside a found file is itself a file: the file's own internal structures (the headers,
                    // the thumbnails, the samples) are its own thing. Resume at the next sector boundary outside the file.
                    var resume = (signature + length + step - 1) / step * step;

                    if (resume >= position + limit)
                    {
                        next = resume;
                        // Setting offset to limit ends the sector loop, so the rest of this chunk
                        // is skipped and the next read starts at resume.
                        offset = limit;
                    }
                    else
                    {
                        // Subtracting step makes up for the loop's own increment, so the next head
                        // examined is exactly at resume.
                        offset = (int)(resume - position) - step;
                    }

                    // One claim per signature: once a format has measured it, the later formats
                    // are not tried.
                    break;
                }
            }

            position = next;

            // Reports are throttled to about one per 150 ms, and a final report always follows the
            // loop.
            if (progress is not null && (DateTime.UtcNow - lastReport).TotalMilliseconds > 150)
            {
                progress.Report(new ScanProgress(Math.Min(position, total), total, count)); //Min() - a found file may end past the end of the source
                lastReport = DateTime.UtcNow;
            }
        }

        progress?.Report(new ScanProgress(total, total, count));
        return count;
    }

    /// <summary>The length of a file with no computable end: up to where the next file starts, or up to <paramref name="limit"/>.</summary>
    /// <param name="known">The length the format itself accounts for.</param>
    private long OpenEnd(long start, long known, long limit, int step, CancellationToken ct)
    {
        // Clamped to the source, so a file never runs past the end of the device.
        var end = Math.Min(_source.Length, start + limit);
        var position = (start + known + step - 1) / step * step;    //`known` ends somewhere inside a sector
        var buffer = new byte[1024 * 1024];     //not in the main buffer: this runs while it still holds the pass

        while (position < end)
        {
            ct.ThrowIfCancellationRequested();
            var buffered = _source.Read(position, buffer);

            if (buffered < HeadSize)
                break;

            for (int offset = 0; offset + HeadSize <= buffered; offset += step)
            {
                var head = new ReadOnlySpan<byte>(buffer, offset, HeadSize);

                // Reaching the limit before another signature caps the file at the limit.
                if (position + offset >= end)
                    return end - start;

                // The full format check runs here because MayBePicture alone would cut files short
                // at stray byte pairs.
                if (StartsPicture(head))    // only at sector starts
                    return position + offset - start;
            }

            // Stay sector-aligned through a short read, and move on by at least a sector.
            position += Math.Max(step, buffered / step * step);
        }

        return end - start;
    }

    /// <summary>Whether any known format's file begins here.</summary>
    /// <remarks>Cheap signatures first: the format table is consulted only where the head announces one, which is almost never.</remarks>
    private static bool StartsPicture(ReadOnlySpan<byte> head)
    {
        if (!MayBePicture(head))
            return false;

        // All formats are checked, not only the selected ones, since an unselected file still ends
        // the one before it.
        foreach (var format in PhotoFormat.All)
        {
            if (format.Matches(head))
                return true;
        }

        return false;
    }

    /// <summary>Whether <paramref name="h"/> may be the beginning of a picture - a necessary condition, so the common case costs one comparison and not one per format.</summary>
    /// <remarks>The bytes the signatures demand at index 0 and 1 (or, for the "ftyp" box, at offset 4).</remarks>
    private static bool MayBePicture(ReadOnlySpan<byte> h) => h[0] switch
    {
        0xFF => h[1] == 0xD8,           // JPEG
        0x89 => h[1] == 0x50,           // PNG
        0x47 => h[1] == 0x49,           // GIF
        0x42 => h[1] == 0x4D,           // BMP
        0x52 => h[1] == 0x49,           // RIFF
        0x49 or 0x4D => h[1] == h[0],   // TIFF
        0x46 => h[1] == 0x55,           // "FU"
        0x00 => h[4] == 0x66 && h[5] == 0x74,    // "ftyp" (HEIC/AVIF)
        _ => false,
    };

    public static IReadOnlyList<string> FormatNames { get; } = [.. PhotoFormat.All.Select(f => f.Name)];
}
