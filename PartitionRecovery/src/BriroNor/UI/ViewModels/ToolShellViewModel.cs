using CommunityToolkit.Mvvm.ComponentModel;
using BriroNor.Core.Licensing;

namespace BriroNor.UI.ViewModels;

/// <summary>What every tool window shares: the brand, the demo licence and the numbered steps along the top.</summary>
public abstract class ToolShellViewModel : ObservableObject
{
    /// <param name="trial">The demo's save counter; null takes the tool's own, under the user's local application data.</param>
    protected ToolShellViewModel(Branding brand, IReadOnlyList<string> steps, TrialCounter? trial)
    {
        Brand = brand;
        Licensing = new LicenseState(trial ?? TrialCounter.ForTool(brand.Tool.Id), brand.Tool);
        Steps = [.. steps.Select((name, i) => new ShellStep(i + 1, name))];
        HighlightStep(0);
    }

    public Branding Brand { get; }
    public LicenseState Licensing { get; }
    public IReadOnlyList<ShellStep> Steps { get; }

    /// <summary>Marks the step at <paramref name="index"/> as the current one, and no other.</summary>
    protected void HighlightStep(int index)
    {
        for (var i = 0; i < Steps.Count; i++)
        {
            Steps[i].IsCurrent = i == index;
        }
    }
}
