using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using BriroNor.Core;
using BriroNor.Media;
using BriroNor.Tools.PartitionRecovery.ViewModels;
using BriroNor.UI;
using BriroNor.UI.Controls;

namespace BriroNor.Tools.PartitionRecovery.Views;

public partial class PartitionRecoveryWindow : Window
{
    public PartitionRecoveryWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Returns null when there is no running application or the key is missing; the icon then draws
    /// nothing instead of throwing.
    /// </summary>
    private static Geometry? FindGeometry(string key) =>
        Application.Current?.FindResource(key) as Geometry;

    /// <summary>
    /// Builds one partition header. Every binding resolves against the control's DataContext, which
    /// must expose Title, Subtitle, Details, Warning, HasWarning and Badge.
    /// </summary>
    private static Control BuildPartitionHeader()
    {
        // The star column gives the text whatever width the icon and badge leave, so details and
        // warning wrap there and the badge stays at the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(2, 6, 2, 6)
        };

        var iconBadge = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new PathIcon
            {
                Data = FindGeometry("IconDrive"),
                Width = 20,
                Height = 20
            }
        };
        iconBadge.Classes.Add("iconbadge");
        grid.Children.Add(iconBadge);

        var textStack = new StackPanel { Spacing = 2 };
        Grid.SetColumn(textStack, 1);

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14.5
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleRow.Children.Add(title);

        var subtitle = new TextBlock { FontSize = 14.5 };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Classes.Add("muted");
        titleRow.Children.Add(subtitle);

        textStack.Children.Add(titleRow);

        var details = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Classes.Add("muted");
        textStack.Children.Add(details);

        var warning = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFB54708),
            TextWrapping = TextWrapping.Wrap
        };
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        // Collapsing on HasWarning keeps an empty warning line from taking up space.
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        textStack.Children.Add(warning);

        grid.Children.Add(textStack);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(badge, 2);
        // A resource observable follows the brush when resources change, such as a theme switch,
        // unlike a one-time lookup.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("AccentSoftBrush"));

        var badgeText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("AccentBrush"));
        badge.Child = badgeText;

        grid.Children.Add(badge);

        return grid;
    }

    /// <summary>
    /// Builds one entry row bound to an item with IsChecked, Name and IsDeleted.
    /// </summary>
    private static Control BuildEntryRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        // MinWidth and Padding override the theme's defaults so the box sits tight against the
        // icon.
        var check = new CheckBox
        {
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked"));
        row.Children.Add(check);

        var folderIcon = new PathIcon
        {
            Data = FindGeometry("IconFolder"),
            Width = 15,
            Height = 15
        };
        folderIcon.Bind(PathIcon.ForegroundProperty, folderIcon.GetResourceObservable("AccentBrush"));
        row.Children.Add(folderIcon);

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The "deleted" class is on only while IsDeleted is true, which turns on the red style
        // below.
        name.BindClass("deleted", new Binding("IsDeleted"), null);
        name.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("deleted"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFB42318))
            }
        });
        row.Children.Add(name);

        return row;
    }
}
