/*
 * Runs the partition recovery window headlessly on a real view model and checks what it draws and
 * how it takes input. The assembly attribute points Avalonia's headless xUnit runner at
 * BuildAvaloniaApp, which starts DiskApp so the application resources the window looks up exist.
 * Each test shows a window, runs the queued dispatcher jobs so bindings and layout take effect
 * before controls are looked up, and closes it at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroNor.Core.Licensing;
using BriroNor.Tools.PartitionRecovery;
using BriroNor.Tools.PartitionRecovery.ViewModels;
using BriroNor.Tools.PartitionRecovery.Views;
using BriroNor.UI;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(BriroNor.Tests.WindowTests))]

namespace BriroNor.Tests;

/// <summary>The program's window on its real view model, without a screen.</summary>
public class WindowTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<DiskApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public async Task WindowShowsTheStepsAndADoubleClickOpensAFolder()
    {
        var vm = new PartitionRecoveryViewModel(Branding.Load(new ToolInfo { Id = "partition", Name = "Partition Recovery" }),
            new TrialCounter(Path.Combine(TestTools.TempFolder(), "saves")));
        vm.AddImageFile(ViewModelTests.Disk());
        var window = new PartitionRecoveryWindow { DataContext = vm };
        window.Show();
        // Runs pending UI work so the source list has drawn its items before they are searched.
        Dispatcher.UIThread.RunJobs();

        // The drive list draws the image with its icon, looked up in the application's resources.
        var icons = window.FindControl<ListBox>("SourceList")!.GetVisualDescendants().OfType<PathIcon>().ToList();
        Assert.NotEmpty(icons);
        Assert.All(icons, icon => Assert.NotNull(icon.Data));
        Assert.True(window.FindResource("AccentBrush") is not null && window.FindResource("IconFolder") is not null);

        // The commands run on the view model directly; the window follows through its bindings.
        await vm.ScanCommand.ExecuteAsync(null);
        await vm.OpenPartitionCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.FindControl<TreeView>("FolderTree")!.IsEffectivelyVisible);

        // A double click on the folder "docs" in the file list goes into it.
        var list = window.FindControl<ListBox>("FileList")!;
        // Selecting the row makes the list create its container, which gives the position to
        // click.
        list.SelectedItem = vm.FolderContent.First(n => n.Name == "docs");
        Dispatcher.UIThread.RunJobs();
        var row = list.ContainerFromItem(list.SelectedItem)!;
        // 120 px in and halfway down lands inside the row; the point is turned into window
        // coordinates because the mouse events take those.
        var point = row.TranslatePoint(new Point(120, row.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        // A second press and release right after the first makes it a double click.
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Assert.Equal("/docs", vm.FolderPath);
        window.Close();
    }

    [AvaloniaFact]
    public void LicenceShowsTheToolsDemoTextsAndTheFreeSavesLeft()
    {
        var tool = new ToolInfo { Id = "partition", Name = "Partition Recovery", DemoDescription = "Shows all, saves some.", DemoShort = "Each saves 2 files." };
        var window = new PartitionRecoveryWindow
        {
            DataContext = new PartitionRecoveryViewModel(Branding.Load(tool), new TrialCounter(Path.Combine(TestTools.TempFolder(), "saves"))),
        };
        window.Show();
        // The Licence button is found by its text and clicked by raising its Click event.
        window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Licence").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        // The licence opens as a window owned by the main one.
        var licence = Assert.Single(window.OwnedWindows);
        var texts = licence.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Take(3);
        // A fresh counter shows all 3 free saves, followed by the tool's DemoShort text.
        Assert.Equal(["Free demo", "Shows all, saves some.", "3 of 3 free saves left. Each saves 2 files."], texts);
        window.Close();
    }
}
