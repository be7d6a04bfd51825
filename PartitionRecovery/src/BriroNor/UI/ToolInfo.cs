namespace BriroNor.UI;

/// <summary>What a tool is: its id, its name and the texts that describe it and its demo.</summary>
public sealed class ToolInfo
{
    /// <summary>A short name without spaces, used for the tool's own files.</summary>
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";
    public string Description { get; init; } = "";

    /// <summary>What the demo does and what only the full version does.</summary>
    public string DemoDescription { get; init; } = "";

    /// <summary>The demo's limit in one sentence.</summary>
    public string DemoShort { get; init; } = "";
}
