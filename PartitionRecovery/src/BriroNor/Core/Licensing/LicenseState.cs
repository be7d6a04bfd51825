using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.UI;

namespace BriroNor.Core.Licensing;

/// <summary>
/// The demo licence: it saves at most <see cref="ItemLimit"/> files per folder, and only
/// <see cref="FreeSaves"/> times. There is no key and no activation, so it is always the demo.
/// </summary>
public sealed partial class LicenseState : ObservableObject
{
    /// <summary>How many saves the demo makes before it stops saving.</summary>
    public const int FreeSaves = 3;

    private readonly TrialCounter _counter;
    private int _used;

    public LicenseState(TrialCounter counter, ToolInfo tool)
    {
        _counter = counter;
        Tool = tool;
        RefreshDemo();
    }

    public bool IsDemo => true;

    /// <summary>The tool this licence is for, with its demo texts.</summary>
    public ToolInfo Tool { get; }

    /// <summary>The most files of one folder a demo save writes.</summary>
    public int ItemLimit => 25;

    [ObservableProperty]
    private bool _demoUsedUp;

    /// <summary>"2 of 3 free saves left."</summary>
    public string FreeSavesText => _used >= FreeSaves
        ? $"All {FreeSaves} free saves are used."
        : $"{FreeSaves - _used} of {FreeSaves} free saves left.";

    /// <summary>Reads the counter again, since another copy of the tool may have saved meanwhile.</summary>
    public void RefreshDemo()
    {
        _used = _counter.Read();
        DemoUsedUp = _used >= FreeSaves;
        OnPropertyChanged(nameof(FreeSavesText));
    }

    /// <summary>Counts a finished demo save.</summary>
    public void RecordDemoSave()
    {
        _counter.Add();
        RefreshDemo();
    }
}
