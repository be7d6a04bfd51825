/*
 * Code-behind for the partition recovery window. It builds the item templates for the source list,
 * partition list, folder tree and file list in code, and passes clicks and double taps on to the
 * view model held in DataContext. The file and folder pickers hand local paths to the view model,
 * and the report save writes the view model's text, adding any IO failure to its result warnings.
 * Closing the window disposes the DataContext when it implements IDisposable. Every handler
 * reaches the view model through a cast, so DataContext must hold a PartitionRecoveryViewModel
 * before any event fires.
 */
using System;
using System.Diagnostics;
using System.IO;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Styling;

using BriroNor.Tools.PartitionRecovery.ViewModels;
using BriroNor.UI.Views;

namespace BriroNor.Tools.PartitionRecovery.Views;

public partial class PartitionRecoveryWindow : Window
{
    /// <summary>
    /// A hard cast: a DataContext of another type throws InvalidCastException, and a null one fails
    /// with NullReferenceException when a member is read.
    /// </summary>
    private PartitionRecoveryViewModel Vm => (PartitionRecoveryViewModel)DataContext!;

    public PartitionRecoveryWindow()
    {
        InitializeComponent();
        // Each template calls its builder once per realized item, and the builder's bindings
        // resolve against that item.
        SourceList.ItemTemplate = new FuncDataTemplate<SourceOption>((_, _) => BuildSourceEntry());
        PartitionList.ItemTemplate = new FuncDataTemplate<PartitionItem>((_, _) => BuildPartitionHeader());
        // The second argument supplies each node's children, so the tree expands nodes only
        // through their Folders collection.
        FolderTree.ItemTemplate = new FuncTreeDataTemplate<NodeItem>((_, _) => BuildEntryRow(), folder => folder.Folders);
        FileList.ItemTemplate = new FuncDataTemplate<NodeItem>((_, _) => BuildEntryRow());
        // The "as" cast skips disposal when the DataContext does not implement IDisposable.
        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }

    private async void OnChooseImageClick(object? sender, RoutedEventArgs e)
    {
        // Only the first pick is used. TryGetLocalPath yields null for items without a local path,
        // and those picks are ignored.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a disk image",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Disk images")
            {
                // FilePickerFileTypes.All is listed as well, so images with other extensions can
                // still be chosen.
                Patterns = new[] { "*.img", "*.dd", "*.raw", "*.bin", "*.001", "*.vhd" },
            }, FilePickerFileTypes.All],
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            Vm.AddImageFile(path);
        }
    }

    private void OnRestartAsAdminClick(object? sender, RoutedEventArgs e)
    {
        // Preselect the current drive after elevation.
        var preselect = Vm.SelectedSource?.Drive?.Id;
        try
        {
            // UseShellExecute with the "runas" verb asks Windows to relaunch the same executable
            // elevated, passing the drive id in quotes when one is selected.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = preselect is null ? "" : $"--drive \"{preselect}\"",
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return; // UAC declined
        }
        // The window closes only after the new process has started, so a declined prompt leaves it
        // open. Closing also raises Closed, which disposes the view model.
        Close();
    }

    private void OnPartitionDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Checking CanExecute first makes a double tap do nothing while the command is disabled.
        if (Vm.OpenPartitionCommand.CanExecute(null))
        {
            Vm.OpenPartitionCommand.Execute(null);
        }
    }

    private void OnFileDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Works from the current selection, not the tapped element, and only directories open.
        // Double-tapping a file does nothing.
        if (FileList.SelectedItem is NodeItem { IsDirectory: true } folder)
        {
            Vm.OpenFolder(folder);
        }
    }

    private async void OnChooseFolderClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Save the recovered files in", AllowMultiple = false });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
        {
            // The results go into a subfolder of the chosen folder: picking D:\Backup gives
            // D:\Backup\Recovered files.
            Vm.OutputFolder = Path.Combine(path, "Recovered files");
        }
    }

    private async void OnSaveReportClick(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save report",
            SuggestedFileName = "Partition recovery report.txt",
            DefaultExtension = "txt",
        });
        // A cancelled dialog returns null, which skips the save.
        if (file?.TryGetLocalPath() is { } path)
        {
            try
            {
                await File.WriteAllTextAsync(path, Vm.BuildReport());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A locked or read-only file is told on the Done screen, after the save's own warnings.
                Vm.ResultWarnings = (Vm.ResultWarnings + Environment.NewLine + "The report could not be saved: " + ex.Message).Trim();
            }
        }
    }

    /// <summary>
    /// The license dialog is modal to this window, and the handler returns once it closes.
    /// </summary>
    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
        => await new LicenseWindow(Vm.Licensing).ShowDialog(this);

    /// <summary>
    /// Builds one source row: an icon badge in the Auto column and a title over details in the star
    /// column. It binds IconKey, Title and Details on the item.
    /// </summary>
    private static Control BuildSourceEntry()
    {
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
        badge.Classes.Add("iconbadge");

        var icon = new PathIcon();
        // The converter prefixes the key, so IconKey "Drive" looks up the resource "IconDrive". A
        // missing key gives a null geometry and an empty icon.
        icon.Bind(PathIcon.DataProperty, new Binding("IconKey") { Converter = new FuncValueConverter<string, Geometry?>(key => FindGeometry("Icon" + key)) });
        icon.Width = 20;
        icon.Height = 20;
        badge.Child = icon;
        grid.Children.Add(badge);

        var textPanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 1);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 14.5;
        textPanel.Children.Add(title);

        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Details"));
        detail.Classes.Add("muted");
        detail.FontSize = 12;
        textPanel.Children.Add(detail);

        grid.Children.Add(textPanel);
        return grid;
    }

    /// <summary>
    /// Returns null when there is no running application or the resource is not a Geometry.
    /// </summary>
    private static Geometry? FindGeometry(string key) =>
        Application.Current?.FindResource(key) as Geometry;

    /// <summary>
    /// Builds a partition row with three columns: a fixed drive icon, the text stack, and a badge
    /// pinned to the top right.
    /// </summary>
    private static Control BuildPartitionHeader()
    {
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
        // The warning line takes space only when HasWarning is true. Its amber colour is fixed
        // rather than taken from a theme resource.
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
        // GetResourceObservable keeps the brush in step when the resource changes, for example on
        // a theme switch.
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
    /// One row layout serves both the folder tree and the file list. The folder icon is shown on
    /// every row, whatever the item's IsDirectory value is.
    /// </summary>
    private static Control BuildEntryRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var check = new CheckBox
        {
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The binding uses the default mode for IsChecked, so ticking the box writes the change
        // back to the item.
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
        // BindClass adds the "deleted" class while IsDeleted is true, and the local style below
        // turns that text red.
        name.BindClass("deleted", new Binding("IsDeleted"), null);
        // The style is attached to each name TextBlock, so every row carries its own copy.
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
