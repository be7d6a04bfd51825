/*
 * Starts DiskApp on the detected platform, tracing warnings and above, and returns the desktop
 * lifetime's exit code.
 */
using System;
using Avalonia;
using Avalonia.Logging;
using BriroNor.Tools.PartitionRecovery;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args) => AppBuilder.Configure<DiskApp>()
        .UsePlatformDetect()
        .LogToTrace(LogEventLevel.Warning)
        .StartWithClassicDesktopLifetime(args);
}
