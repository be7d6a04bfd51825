namespace BriroNor.Media.Photos;

/// <summary>What a format found out about one file: its length and what the picture is.</summary>
/// <param name="OpenEndLimit">Zero when <paramref name="Length"/> is the file's end; otherwise the
/// furthest the file may reach, and the scanner looks for its end up to there.</param>
internal sealed record PhotoMeasure(long Length, string Extension, int Width, int Height, DateTime? Taken, long OpenEndLimit);

/// <summary>One picture format: how its files begin and how long one is.</summary>
internal abstract class PhotoFormat
{
    /// <summary>The name shown and chosen in <see cref="PhotoScanOptions.Formats"/>; formats saved alike share one.</summary>
    public abstract string Name { get; }

    /// <summary>The most a file of this format is taken to run; a reader never goes past it.</summary>
    /// <remarks>Enough for the largest camera JPEG or a big scan's BMP; the formats whose files run larger raise it.</remarks>
    public virtual long MaxLength => 128L << 20;

    /// <summary>Whether <paramref name="head"/>, the 32 bytes at a sector start, begins a file of this format.</summary>
    public abstract bool Matches(ReadOnlySpan<byte> head);

    /// <summary>Reads the file from the reader's start; null when it is not a whole file of this format.</summary>
    public abstract PhotoMeasure? Measure(SourceReader r);

    /// <summary>Every format, each once; where two could claim one file, the first in the table wins.</summary>
    public static IReadOnlyList<PhotoFormat> All { get; } =
    [
        new JpegFormat(), new PngFormat(), new GifFormat(), new BmpFormat(),
        new WebpFormat(), new HeifFormat(), new TiffFormat(), new RafFormat(),
    ];
}
