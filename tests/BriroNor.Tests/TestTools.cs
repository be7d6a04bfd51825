using System.Diagnostics;

namespace BriroNor.Tests;

/// <summary>Runs the programs that make the test disks, pictures and videos.</summary>
internal static class TestTools
{
    /// <summary>Runs a program and returns what it printed; a failing run throws.</summary>
    public static string Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {string.Join(' ', args)}: {error.Result}");
        return output;
    }

    /// <summary>A new empty folder, removed with the test run's temp files.</summary>
    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "brironor-tests", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}
