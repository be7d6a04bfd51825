using System.Globalization;

namespace BriroNor.Core.Licensing;

/// <summary>Counts the demo's saves in a small file, so the count outlives the program.</summary>
public sealed class TrialCounter(string path)
{
    /// <summary>The counter of one tool, under the user's local application data (made where it is missing).</summary>
    public static TrialCounter ForTool(string toolId) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "BriroNor", toolId + ".saves"));

    /// <summary>
    /// The saves made so far: none while there is no file. A file that cannot be read or holds no
    /// count reads as int.MaxValue, so a spoilt file ends the demo rather than restarting it.
    /// </summary>
    public int Read()
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return int.MaxValue;
        }
        return int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var count) ? count : int.MaxValue;
    }

    /// <summary>Counts one more save.</summary>
    public void Add()
    {
        var count = Read();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, (count == int.MaxValue ? count : count + 1).ToString(CultureInfo.InvariantCulture));
    }
}
