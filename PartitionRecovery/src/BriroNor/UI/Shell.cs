using System.ComponentModel;
using System.Diagnostics;

namespace BriroNor.UI;

/// <summary>Hands things to the operating system's own programs.</summary>
public static class Shell
{
    /// <summary>Opens a folder in the system's file manager (Explorer, Finder, or what xdg-open picks).</summary>
    public static void Open(string folder)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // No file manager to open it with: the screen still names the folder.
        }
    }
}
