using CommunityToolkit.Mvvm.ComponentModel;

namespace BriroNor.UI.ViewModels;

/// <summary>One of the numbered steps along the top of a tool window.</summary>
public sealed partial class ShellStep(int number, string name) : ObservableObject
{
    public int Number { get; } = number;
    public string Name { get; } = name;

    [ObservableProperty]
    private bool _isCurrent;
}
