using Avalonia.Media;

namespace BriroNor.UI;

/// <summary>What a tool is called on screen and the colours it is drawn in.</summary>
public sealed class Branding
{
    public required ToolInfo Tool { get; init; }

    /// <summary>The name of the window titles, the splash screen and the reports.</summary>
    public required string FullProductName { get; init; }

    /// <summary>The colour of badges, icons and the current step.</summary>
    public Color Accent { get; init; }

    /// <summary>A pale shade of the accent, behind badges.</summary>
    public Color AccentSoft { get; init; }

    public static Branding Load(ToolInfo tool) => new()
    {
        Tool = tool,
        FullProductName = tool.Name,
        Accent = Color.FromRgb(0x1D, 0x5F, 0xD1),
        AccentSoft = Color.FromRgb(0xE3, 0xED, 0xFC),
    };
}
