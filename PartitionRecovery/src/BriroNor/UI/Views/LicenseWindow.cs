/*
 * Builds a dialog from the licence state that shows the demo's description and its free saves
 * left. The save count is read once, when the window is made, so it does not change while the
 * window stays open.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BriroNor.Core.Licensing;

namespace BriroNor.UI.Views;

/// <summary>Shows what the demo allows and how many free saves are left.</summary>
public sealed class LicenseWindow : Window
{
    public LicenseWindow(LicenseState licensing)
    {
        Title = "Licence";
        Width = 420;
        // The width stays fixed, so wrapped text makes the window taller instead of wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        // The save count and the demo's limit share one line, separated by a space.
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Free demo", FontSize = 18, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = licensing.Tool.DemoDescription, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = $"{licensing.FreeSavesText} {licensing.Tool.DemoShort}", TextWrapping = TextWrapping.Wrap },
                close,
            },
        };
    }
}
