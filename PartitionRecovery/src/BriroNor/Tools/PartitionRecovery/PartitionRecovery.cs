/*
 * Describes the recovery tool to the shared UI layer and starts its desktop application.
 * DiskTool.Info feeds Branding.Load, and the resulting branding both themes the application and
 * goes into the view model. Under a classic desktop lifetime, command-line arguments pick a
 * starting drive or image file before the main window is shown behind a splash.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BriroNor.Tools.PartitionRecovery.ViewModels;
using BriroNor.Tools.PartitionRecovery.Views;
using BriroNor.UI;

namespace BriroNor.Tools.PartitionRecovery;

static class DiskTool
{
    public static ToolInfo Info { get; } = new ToolInfo
    {
        Id = "partition",
        Name = "Partition Recovery",
        Description = "Finds deleted, lost and damaged partitions on hard disks, SSDs, USB drives and memory cards and recovers their files (NTFS, FAT32, exFAT), deleted files included. The disk is only read: nothing is written to it, so nothing can get worse.",
        DemoDescription = "The demo shows every partition and file it finds and saves up to 25 files per folder, so you can check they open. The full version saves everything.",
        DemoShort = "Each saves 25 files per folder.",
    };
}

public class DiskApp : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var branding = Branding.Load(DiskTool.Info);
        BrandTheme.Apply(this, branding);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args may be null; substituting an empty array keeps the length checks below valid.
            var args = desktop.Args ?? [];
            var vm = new PartitionRecoveryViewModel(branding, null);
            // A "--drive" pair is checked first, so ["--drive", "E"] selects E. A single argument
            // naming an existing file is added as an image. Any other arguments start the window
            // with nothing selected.
            if (args.Length >= 2 && args[0] == "--drive")
            {
                vm.SelectDrive(args[1]);
            }
            else if (args.Length == 1 && File.Exists(args[0]))
            {
                vm.AddImageFile(args[0]);
            }
            ToolStartup.ShowWithSplash(desktop, branding, new PartitionRecoveryWindow
            {
                DataContext = vm
            });
        }
        base.OnFrameworkInitializationCompleted();
    }
}
