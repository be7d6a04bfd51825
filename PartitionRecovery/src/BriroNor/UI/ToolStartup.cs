using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BriroNor.UI;

/// <summary>How a tool's first window comes up.</summary>
public static class ToolStartup
{
    /// <summary>Shows a small splash with the product name, then the main window in its place.</summary>
    public static void ShowWithSplash(IClassicDesktopStyleApplicationLifetime desktop, Branding brand, Window window)
    {
        var splash = new Window
        {
            Title = brand.FullProductName,
            Width = 380,
            Height = 160,
            CanResize = false,
            SystemDecorations = SystemDecorations.None,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(brand.Accent),
            Content = new TextBlock
            {
                Text = brand.FullProductName,
                FontSize = 24,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The lifetime shows its main window once start-up is done, so the splash comes first.
        desktop.MainWindow = splash;
        splash.Opened += (_, _) => DispatcherTimer.RunOnce(() =>
        {
            // The main window opens before the splash closes: with no window open the application
            // would end.
            desktop.MainWindow = window;
            window.Show();
            splash.Close();
        }, TimeSpan.FromSeconds(1.5));
    }
}
