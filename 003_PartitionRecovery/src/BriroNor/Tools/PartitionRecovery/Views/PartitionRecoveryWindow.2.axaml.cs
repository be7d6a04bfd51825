using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using BriroNor.Core;
using BriroNor.Tools.PartitionRecovery.ViewModels;

namespace BriroNor.Tools.PartitionRecovery.Views
{
    public partial class PartitionRecoveryWindow : Window
    {
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

        /// <summary>
        /// All bindings here are path-only, so they resolve against the DataContext the list gives
        /// each entry.
        /// </summary>
        private static Control BuildPartitionEntry()
        {
            // The Auto column takes the badge's 40 plus its 14 right margin, so 54; the text gets
            // the rest.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(2, 4, 2, 4)
            };

            var badge = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 14, 0)
            };
            // No background is set here, so any fill comes from styles matching this class.
            badge.Classes.Add("iconbadge");

            var icon = new PathIcon();
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
            icon.Width = 20;
            icon.Height = 20;
            badge.Child = icon;
            grid.Children.Add(badge);

            var textPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Without this the text panel would stay in column 0 and overlap the badge.
            Grid.SetColumn(textPanel, 1);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.FontSize = 14.5;
            textPanel.Children.Add(title);

            var detail = new TextBlock();
            detail.Bind(TextBlock.TextProperty, new Binding("Description"));
            detail.Classes.Add("muted");
            detail.FontSize = 12;
            textPanel.Children.Add(detail);

            grid.Children.Add(textPanel);
            return grid;
        }
    }
}
