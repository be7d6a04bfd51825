using System;
using System.Diagnostics;
using System.IO;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using BriroNor.Tools.PartitionRecovery.ViewModels;
using BriroNor.UI.Views;

namespace BriroNor.Tools.PartitionRecovery.Views;

public partial class PartitionRecoveryWindow : Window
{
    private PartitionRecoveryViewModel Vm => (PartitionRecoveryViewModel)DataContext!;

    public PartitionRecoveryWindow()
    {
        InitializeComponent();
        // The window owns its DataContext's lifetime: any IDisposable view model is disposed when
        // the window closes.
        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }

    private async void OnChooseImageClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a disk image",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Disk images")
            {
                Patterns = new[] { "*.img", "*.dd", "*.raw", "*.bin", "*.001", "*.vhd" },
            }, FilePickerFileTypes.All],
        });
        // TryGetLocalPath yields null for picker items with no local path; those are ignored, as
        // is a cancelled picker with no files.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            Vm.AddImageFile(path);
        }
    }

    /// <summary>
    /// Starts a second copy of the app through the shell with the "runas" verb so it asks for
    /// elevation, then closes this window only if that start succeeded.
    /// </summary>
    private void OnRestartAsAdminClick(object? sender, RoutedEventArgs e)
    {
        // Preselect the current drive after elevation.
        var preselect = Vm.SelectedSource?.Drive?.Id;
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = preselect is null ? "" : $"--drive \"{preselect}\"",
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A declined elevation prompt surfaces as Win32Exception; returning here keeps this
            // window open instead of closing with no replacement.
            return; // UAC declined
        }
        // Closing fires the Closed handler, so the view model is disposed before the elevated copy
        // takes over.
        Close();
    }

    private void OnPartitionDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Checks CanExecute first so a double-tap does nothing when the command is unavailable.
        if (Vm.OpenPartitionCommand.CanExecute(null))
        {
            Vm.OpenPartitionCommand.Execute(null);
        }
    }

    private void OnFileDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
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
            // Recovered files always go into a "Recovered files" subfolder of the chosen folder,
            // not the folder itself.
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
        if (file?.TryGetLocalPath() is { } path)
        {
            await File.WriteAllTextAsync(path, Vm.BuildReport());
        }
    }

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
        => await new LicenseWindow(Vm.Licensing).ShowDialog(this);
}
