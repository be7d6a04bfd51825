using BriroNor.Media.Sources;

namespace BriroNor.UI;

/// <summary>Counts, sizes and times as the screens write them.</summary>
public static class Format
{
    /// <summary>"1 file", "2,048 files": the noun takes an "s" for any count but one.</summary>
    public static string Plural(long count, string noun) => $"{count:N0} {noun}{(count == 1 ? "" : "s")}";

    /// <summary>The drive list's size format, so a size reads the same on every screen.</summary>
    public static string Size(long bytes) => DriveCatalog.FormatSize(bytes);

    /// <summary>"less than a second", "40 s", "3 min 5 s", "2 h 10 min".</summary>
    public static string Duration(TimeSpan time) =>
        time.TotalSeconds < 1 ? "less than a second"
        : time.TotalMinutes < 1 ? $"{time.Seconds} s"
        : time.TotalHours < 1 ? $"{time.Minutes} min {time.Seconds} s"
        : $"{(long)time.TotalHours} h {time.Minutes} min";
}
