using Avalonia;
using Avalonia.Media;

namespace BriroNor.UI;

/// <summary>Puts a brand's colours where the windows look them up.</summary>
public static class BrandTheme
{
    /// <summary>Adds the brushes to the application's resources, so every window finds them by key.</summary>
    public static void Apply(Application application, Branding brand)
    {
        application.Resources["AccentBrush"] = new SolidColorBrush(brand.Accent);
        application.Resources["AccentSoftBrush"] = new SolidColorBrush(brand.AccentSoft);
    }
}
