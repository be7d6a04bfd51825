/*
 * A five-step wizard for getting files back from a drive or disk image. The user picks a source,
 * sees the partitions found by a quick scan and an optional deep scan, opens one partition's file
 * system, ticks files, and copies them to a folder on another drive. Each stage fills a field the
 * next one needs: ScanAsync sets _disk and _found, OpenPartitionAsync sets _fs, and SaveAsync sets
 * _result. Long work runs inside Task.Run, can be cancelled through the shared _cts, and reports
 * through Progress<T>, which posts updates back to the context that created it. Step records the
 * current screen, and CloseDisk releases everything when starting over, backing out of the
 * partition list or disposing.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BriroNor.Core.Licensing;
using BriroNor.Disk;
using BriroNor.Media.Sources;
using BriroNor.UI;
using BriroNor.UI.ViewModels;

namespace BriroNor.Tools.PartitionRecovery.ViewModels;

public sealed partial class PartitionRecoveryViewModel : ToolShellViewModel, System.IDisposable
{
    /// <summary>
    /// The opened drive or image. It is set only after ScanAsync opens the source without error,
    /// and CloseDisk disposes it; partition volumes are read from it.
    /// </summary>
    private ByteSource? _disk;
    /// <summary>
    /// File system of the opened partition, set once OpenPartitionAsync has finished loading it.
    /// SelectAll, SelectDeleted and SaveAsync do nothing while it is null.
    /// </summary>
    private FileSystem? _fs;
    /// <summary>
    /// Quick-scan results followed by any the deep scan appends. Each PartitionItem stores its
    /// index in this list, which is why ShowPartitions rebuilds Partitions from it as a whole.
    /// </summary>
    private readonly List<FoundPartition> _found = [];
    /// <summary>
    /// One token source shared by whichever long task runs: deep scan, file table load or save.
    /// Each task replaces it, and Stop and CloseDisk cancel the current one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Outcome of the last save, kept so BuildReport can list its errors. StartOver clears it.
    /// </summary>
    private RecoveryResult? _result;

    /// <summary>
    /// The five header names match the indexes 0 to 4 that OnStepChanged passes to HighlightStep.
    /// </summary>
    public PartitionRecoveryViewModel(Branding brand, TrialCounter? trial = null)
        : base(brand, ["Choose drive", "Partitions", "Choose files", "Save", "Done"], trial)
    {
        // DemoUsedUp can change outside this view model, so the Save button's enabled state is
        // queried again whenever it changes.
        Licensing.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Licensing.DemoUsedUp))
            {
                SaveCommand.NotifyCanExecuteChanged();
            }
        };
        // Runs on every selection change. With zero files the text is "Nothing chosen"; otherwise
        // it shows the count and total size. GoToSave is re-checked because it needs at least one
        // file.
        Selection.Changed += () =>
        {
            SelectionText = Selection.Files == 0
                ? "Nothing chosen"
                : Format.Plural(Selection.Files, "file") + " chosen · " + Format.Size(Selection.Bytes);
            GoToSaveCommand.NotifyCanExecuteChanged();
        };
        // Fills the source list at once, so the first screen has drives without a refresh.
        RefreshDrives();
    }

    // ------------------------------ step 1: the drive ------------------------------

    public ObservableCollection<SourceOption> Sources { get; } = [];

    /// <summary>
    /// ScanCommand is enabled only while a source is picked.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private SourceOption? _selectedSource;

    [ObservableProperty]
    private string? _sourceError;

    /// <summary>
    /// True only after opening the source threw UnauthorizedAccessException. Each new scan resets
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool _needsAdministrator;

    // --------------------------- step 2: the partitions ----------------------------

    public ObservableCollection<PartitionItem> Partitions { get; } = [];

    [ObservableProperty]
    private string _diskTitle = "";

    /// <summary>
    /// OpenPartitionCommand needs a picked partition whose CanOpen is true.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenPartitionCommand))]
    private PartitionItem? _selectedPartition;

    [ObservableProperty]
    private string _partitionsSummary = "";

    /// <summary>
    /// False after a quick scan. It becomes true only when a deep scan finishes without being
    /// stopped or hitting a read error. It changes the wording of PartitionsSummary.
    /// </summary>
    [ObservableProperty]
    private bool _deepScanDone;

    /// <summary>
    /// Percentage from 0 to 100, shared by the deep scan and by loading a file table.
    /// </summary>
    [ObservableProperty]
    private double _scanPercent;

    [ObservableProperty]
    private string _scanStatus = "";

    /// <summary>
    /// Copied into the file system just before Load. Changing it after a partition is open has no
    /// effect until the partition is opened again.
    /// </summary>
    [ObservableProperty]
    private bool _searchFreeSpace;

    [ObservableProperty]
    private string? _partitionError;

    // --------------------------- step 3: the files ---------------------------------

    public Selection Selection { get; } = new();

    /// <summary>
    /// Holds only the root NodeItem of the opened volume; deeper folders hang beneath it.
    /// </summary>
    public ObservableCollection<NodeItem> Tree { get; } = [];

    /// <summary>The folder whose content the right pane shows.</summary>
    [ObservableProperty]
    private NodeItem? _currentFolder;

    /// <summary>
    /// Rebuilt by FillFolder whenever the current folder or the deleted-only filter changes.
    /// </summary>
    public ObservableCollection<NodeItem> FolderContent { get; } = [];

    [ObservableProperty]
    private string _volumeTitle = "";

    [ObservableProperty]
    private string _volumeSummary = "";

    [ObservableProperty]
    private string _volumeWarnings = "";

    [ObservableProperty]
    private string _selectionText = "";

    /// <summary>
    /// When true, FillFolder hides files that are not deleted and folders with nothing deleted
    /// anywhere beneath them.
    /// </summary>
    [ObservableProperty]
    private bool _onlyDeleted;

    [ObservableProperty]
    private string _folderPath = "";

    // ------------------------------ step 4: save -----------------------------------

    [ObservableProperty]
    private string _outputFolder = "";

    [ObservableProperty]
    private string? _saveError;

    /// <summary>
    /// Measured by bytes when the total size is known, otherwise by file count.
    /// </summary>
    [ObservableProperty]
    private double _savePercent;

    [ObservableProperty]
    private string _saveStatus = "";

    // ------------------------------ step 5: done -----------------------------------

    [ObservableProperty]
    private string _resultText = "";

    [ObservableProperty]
    private string _resultWarnings = "";

    /// <summary>
    /// True when the demo limit left at least one file unsaved.
    /// </summary>
    [ObservableProperty]
    private bool _resultLimited;

    [ObservableProperty]
    private string _resultLimitText = "";

    [ObservableProperty]
    private string _resultFolder = "";

    // ------------------------------ Steps ------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsSource), nameof(IsScanning), nameof(IsPartitions), nameof(IsLoading),
        nameof(IsFiles), nameof(IsSave), nameof(IsSaving), nameof(IsDone))]
    private DiskStep _step;

    /// <summary>
    /// Exactly one of these flags is true for each Step value. The NotifyPropertyChangedFor list
    /// above raises a change for all eight whenever Step changes.
    /// </summary>
    public bool IsSource => Step == DiskStep.Source;
    public bool IsScanning => Step == DiskStep.Scanning;
    public bool IsPartitions => Step == DiskStep.Partitions;
    public bool IsLoading => Step == DiskStep.Loading;
    public bool IsFiles => Step == DiskStep.Files;
    public bool IsSave => Step == DiskStep.Save;
    public bool IsSaving => Step == DiskStep.Saving;
    public bool IsDone => Step == DiskStep.Done;

    /// <summary>
    /// Folds the eight internal steps onto the five header entries. Scanning and Loading show as
    /// Partitions, Saving shows as Save, and Done or any other value shows as the last entry.
    /// </summary>
    partial void OnStepChanged(DiskStep value) => HighlightStep(value switch
    {
        DiskStep.Source => 0,
        DiskStep.Scanning or DiskStep.Partitions or DiskStep.Loading => 1,
        DiskStep.Files => 2,
        DiskStep.Save or DiskStep.Saving => 3,
        _ => 4,
    });

    partial void OnCurrentFolderChanged(NodeItem? value) => FillFolder();

    partial void OnOnlyDeletedChanged(bool value) => FillFolder();

    /// <summary>
    /// Back acts only from Partitions, Files and Save; other steps ignore it. A running scan, load
    /// or save is left to Stop instead.
    /// </summary>
    [RelayCommand]
    private void Back()
    {
        switch (Step)
        {
            case DiskStep.Partitions:
                // Leaving the partition list releases the disk and everything read from it.
                CloseDisk();
                Step = DiskStep.Source;
                break;
            case DiskStep.Files:
                // Only the file system is dropped. The disk and the partition list stay, so
                // another partition can be opened without scanning again.
                _fs = null;
                Step = DiskStep.Partitions;
                break;
            case DiskStep.Save:
                Step = DiskStep.Files;
                break;
        }
    }

    // ------------------------------ drives -----------------------------------------

    [RelayCommand]
    private void RefreshDrives()
    {
        // The list is rebuilt with new SourceOption objects, so the pick is remembered by drive
        // id. Image files added earlier do not survive the rebuild.
        var keep = SelectedSource?.Drive?.Id;
        Sources.Clear();
        // Whole disks come before single volumes. OrderBy is stable, so the catalog's order holds
        // inside each group.
        foreach (var drive in DriveCatalog.List().OrderBy(d => d.Kind == DriveKind.WholeDisk ? 0 : 1))
        {
            Sources.Add(new SourceOption
            {
                Title = drive.Title,
                Drive = drive,
                Details = drive.Kind == DriveKind.WholeDisk
                    ? "Whole disk: all partitions, also deleted and lost ones · " + DriveCatalog.FormatSize(drive.Size)
                    : drive.Details,
                IconKey = drive.Kind == DriveKind.WholeDisk ? "Database" : drive.Details.StartsWith("Removable") ? "SdCard" : "Drive",
            });
        }
        // Keep the pick.
        SelectedSource = Sources.FirstOrDefault(s => s.Drive?.Id == keep);
    }

    /// <summary>Adds an image file (and selects it) after an Open File… dialog.</summary>
    public void AddImageFile(string path)
    {
        // The size stays 0 when the file cannot be inspected, and the image is still added.
        var size = 0L;
        try
        {
            size = new FileInfo(path).Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Nothing to size: the list still works without it.
        }
        var option = new SourceOption
        {
            Title = Path.GetFileName(path),
            ImagePath = path,
            IconKey = "File",
            Details = "Disk image · " + Format.Size(size),
        };
        Sources.Add(option);
        // Picking the new option enables ScanCommand right away.
        SelectedSource = option;
    }

    /// <summary>Picks a drive by the letter or name a drag carried.</summary>
    public void SelectDrive(string id) =>
        SelectedSource = Sources.FirstOrDefault(s => string.Equals(s.Drive?.Id, id, StringComparison.OrdinalIgnoreCase));

    // ------------------------------ scanning ---------------------------------------

    private bool CanScan() => SelectedSource is not null;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        SourceError = null;
        NeedsAdministrator = false;
        // Releases any earlier disk, its partitions and file state before a new source is opened.
        CloseDisk();
        // CanScan ensures a source is picked whenever the command runs.
        var option = SelectedSource!;
        ByteSource disk;
        try
        {
            // Opening a device can block, so it runs off the UI thread.
            disk = await Task.Run(option.Open);
        }
        catch (UnauthorizedAccessException)
        {
            NeedsAdministrator = true;
            SourceError = "Windows needs your permission to read this drive. Restart the program "
                        + "as administrator, then choose the drive again.";
            return;
        }
        catch (Exception e) when (e is IOException or PlatformNotSupportedException or NotSupportedException or InvalidDataException)
        {
            SourceError = "The drive could not be opened: " + e.Message;
            return;
        }

        // The disk is stored only after a successful open. Failures leave _disk null, so
        // DeepScanAsync and OpenPartitionAsync do nothing.
        _disk = disk;
        DiskTitle = option.Title;

        List<FoundPartition> quick;
        try
        {
            quick = await Task.Run(() => PartitionScanner.Quick(disk));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A read error on a damaged drive is shown like an open failure, and the disk is let go.
            CloseDisk();
            SourceError = "Reading the drive failed: " + e.Message;
            return;
        }
        // Quick results replace any previous list; the deep scan appends to it later.
        _found.Clear();
        _found.AddRange(quick);
        DeepScanDone = false;
        ShowPartitions();
        Step = DiskStep.Partitions;

        // If the quick scan yields nothing openable, including an empty list, the deep scan starts
        // at once. The user can stop it with Stop.
        if (!_found.Any(p => p.CanOpen))
        {
            // A quick scan that finds nothing openable: the whole disk is worth one check.
            await DeepScanAsync();
        }
    }

    [RelayCommand]
    private async Task DeepScanAsync()
    {
        // Without an open disk, which happens after a failed scan, there is nothing to search.
        if (_disk is null)
        {
            return;
        }
        PartitionError = null;
        Step = DiskStep.Scanning;
        ScanPercent = 0;
        ScanStatus = "Looking at every sector of the drive for lost partitions…";
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var disk = _disk;
        // The background scan gets a copy, so it never shares the UI thread's list.
        var known = _found.ToList();
        // Time left is elapsed × (1 − p) / p. For example, 30 s at p = 0.25 gives 30 × 0.75 / 0.25
        // = 90 s. No estimate is shown up to 1%, which also avoids dividing by zero.
        var clock = Stopwatch.StartNew();
        Progress<double> progress = new(p =>
        {
            ScanPercent = 100 * p;
            if (p > 0.01)
            {
                ScanStatus = "Looking at every sector for lost partitions… "
                           + Format.Duration(TimeSpan.FromSeconds(clock.Elapsed.TotalSeconds * (1 - p) / p)) + " left";
            }
        });
        try
        {
            var deep = await Task.Run(() => PartitionScanner.Deep(disk, known, progress, ct), ct);
            // Deep results go after the quick ones, so the quick-scan indexes stay the same.
            _found.AddRange(deep);
            DeepScanDone = true;
        }
        catch (OperationCanceledException)
        {
            PartitionError = "The deep scan was stopped.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            PartitionError = "Reading the drive failed: " + e.Message;
        }
        // Whether the scan finished, was stopped or failed, the known partitions are shown again
        // and the Partitions step returns.
        ShowPartitions();
        Step = DiskStep.Partitions;
    }

    [RelayCommand]
    private void Stop() => _cts?.Cancel();

    private void ShowPartitions()
    {
        Partitions.Clear();
        for (var i = 0; i < _found.Count; i++)
        {
            Partitions.Add(new PartitionItem(_found[i], i));
        }
        var lost = _found.Count(p => p.IsLost);
        // An empty list mentions possible causes only after a deep scan. A non-empty one adds the
        // lost count when above zero, and a hint to run the deep scan until one has finished.
        PartitionsSummary = _found.Count == 0
            ? "No partitions were found." + (DeepScanDone ? " The drive may be empty, encrypted (BitLocker) or use a file system that is not supported." : "")
            : Format.Plural(_found.Count, "partition") + " found"
              + (lost > 0 ? $", {lost} of them lost or deleted" : "") + "."
              + (DeepScanDone ? "" : " A deleted or lost partition is not in the list? Run the deep scan.");
        // The first pick: a lost partition worth recovering, else the main one, else any.
        SelectedPartition = Partitions.FirstOrDefault(p => p.CanOpen && p.IsLost && !p.HasNote)
                            ?? Partitions.FirstOrDefault(p => p.CanOpen && !p.IsLost)
                            ?? Partitions.FirstOrDefault(p => p.CanOpen);
    }

    private bool CanOpenPartition() => SelectedPartition?.CanOpen ?? false;

    [RelayCommand(CanExecute = nameof(CanOpenPartition))]
    private async Task OpenPartitionAsync()
    {
        // Guards against a disk that was closed after the command was enabled.
        if (_disk is null || SelectedPartition is null)
        {
            return;
        }
        PartitionError = null;
        var part = SelectedPartition.Partition;
        Step = DiskStep.Loading;
        ScanPercent = 0;
        ScanStatus = "Reading the file table…";
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var disk = _disk;
        // The checkbox is read on the UI thread before the background work starts, so the task
        // uses the value at the moment of opening.
        var free = SearchFreeSpace;
        Progress<double> progress = new(v => ScanPercent = 100 * v);

        try
        {
            _fs = await Task.Run(() =>
            {
                // The partition's volume is cut from the disk and opened with its boot data. Load
                // then does the long read with progress and cancellation.
                var fs = FileSystem.Open(part.OpenVolume(disk), part.Boot);
                fs.SearchFreeSpace = free;
                fs.Load(progress, ct);
                return fs;
            }, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancelling simply returns to the list, without an error message.
            Step = DiskStep.Partitions;
            return;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or NotSupportedException or IndexOutOfRangeException or ArgumentException)
        {
            PartitionError = "The files of this partition could not be read: " + e.Message;
            Step = DiskStep.Partitions;
            return;
        }
        // SelectedPartition supplies the title. It is read again after the await.
        ShowFiles(SelectedPartition);
        Step = DiskStep.Files;
    }

    private void ShowFiles(PartitionItem part)
    {
        var fs = _fs!;
        VolumeTitle = part.Title
                      + (fs.Label.Length > 0 ? " \"" + fs.Label + "\"" : "")
                      + " · " + part.Size;
        VolumeSummary = fs.FileCount == 0
            ? "No files were found: this partition's folder area was overwritten or emptied."
              + (fs.Kind is FsKind.Ntfs or FsKind.Fat16 or FsKind.Fat32 && !fs.SearchFreeSpace
                  ? " Go back, tick \"Also search free space\" and open it again."
                  : "")
            : $"{Format.Plural(fs.FileCount, "file")} ({Format.Size(fs.FileBytes)}), {fs.DeletedFileCount:N0} of them deleted.";
        VolumeWarnings = string.Join(Environment.NewLine, fs.Warnings);

        Tree.Clear();
        var root = new NodeItem(fs.Root, Selection) { IsExpanded = true };
        Tree.Add(root);
        Selection.Clear();
        // A newly opened volume starts with everything chosen.
        Selection.Set(fs.Root, include: true);        // everything to save
        OnlyDeleted = false;
        // Setting CurrentFolder triggers FillFolder, so the right pane shows the root.
        CurrentFolder = root;
    }

    /// <summary>Fills the right pane with the contents of <see cref="CurrentFolder"/>.</summary>
    private void FillFolder()
    {
        FolderContent.Clear();
        if (CurrentFolder is null)
        {
            return;
        }
        FolderPath = CurrentFolder.Node.Path;
        foreach (var child in CurrentFolder.Node.Children)
        {
            // Under the deleted-only filter, a file stays only if it is itself deleted.
            if (OnlyDeleted && !child.IsDirectory && !child.Deleted)
            {
                continue;
            }
            // A folder stays only if it, or something inside it, is deleted.
            if (OnlyDeleted && child.IsDirectory && !child.SelfAndDescendants().Any(n => n.Deleted))
            {
                continue;
            }
            // Every item shares the one Selection, so ticks in the pane and in the tree agree.
            FolderContent.Add(new NodeItem(child, Selection));
        }
    }

    /// <summary>Goes into a folder in the right pane (and shows it as open in the tree).</summary>
    public void OpenFolder(NodeItem item)
    {
        // Files, and clicks made before any folder is shown, are ignored.
        if (!item.IsDirectory || CurrentFolder is null)
        {
            return;
        }
        CurrentFolder.IsExpanded = true;
        // Reuses the tree's own NodeItem for that folder when one exists, so tree and pane share
        // its state. Otherwise the pane's item is used.
        CurrentFolder = CurrentFolder.Folders.FirstOrDefault(f => ReferenceEquals(f.Node, item.Node)) ?? item;
    }

    [RelayCommand]
    private void SelectAll()
    {
        if (_fs is not null)
        {
            Selection.Set(_fs.Root, include: true);
        }
    }

    [RelayCommand]
    private void SelectNone() => Selection.Clear();

    [RelayCommand]
    private void SelectDeleted()
    {
        if (_fs is null)
        {
            return;
        }
        // Only deleted files are chosen, one by one; folders are not chosen as a whole.
        Selection.Clear();
        foreach (var node in _fs.Root.SelfAndDescendants().Where(n => !n.IsDirectory && n.Deleted))
        {
            Selection.Set(node, include: true);
        }
    }

    // ------------------------------ save -------------------------------------------

    private bool HasSelection() => Selection.Files > 0;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void GoToSave()
    {
        SaveError = null;
        // A folder only gets suggested while the box is empty, so the user's choice is kept across
        // visits.
        if (OutputFolder.Length == 0)
        {
            OutputFolder = SuggestFolder();
        }
        // Brings the demo state up to date before the Save screen shows its limits.
        Licensing.RefreshDemo();
        Step = DiskStep.Save;
    }

    /// <summary>Defaults the destination to a folder on a drive other than the one being recovered from.</summary>
    private string SuggestFolder()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Candidates are tried in order: Documents first, then the root of each ready fixed or
        // removable drive. The first one not on the source disk wins, giving "<that
        // path>\Recovered files"; an empty string means none qualified.
        var drive = new[] { documents }
            .Concat(DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable)
                .Select(d => d.RootDirectory.FullName))
            .FirstOrDefault(c => c.Length > 0 && (_disk is null || !DriveCatalog.IsOnSource(_disk, c))) ?? "";
        return drive.Length == 0 ? "" : Path.Combine(drive, "Recovered files");
    }

    private bool CanSave() => !Licensing.DemoUsedUp;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        SaveError = null;
        // The trial can be used up elsewhere while this screen is open: save nothing then.
        Licensing.RefreshDemo();
        if (Licensing.DemoUsedUp || _fs is null || _disk is null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            SaveError = "Choose a folder on another drive.";
            return;
        }
        string folder;
        try
        {
            // Resolving to a full path lets IsOnSource check the real destination, even for
            // relative names.
            folder = Path.GetFullPath(OutputFolder);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            SaveError = "The folder name is not valid.";
            return;
        }
        if (DriveCatalog.IsOnSource(_disk, folder))
        {
            SaveError = "Choose a folder on another drive. Saving onto the disk you are recovering "
                        + "from could overwrite the files you want back.";
            return;
        }

        // The demo state is captured before the background task, so one save uses one limit
        // throughout.
        var isDemo = Licensing.IsDemo;
        var fs = _fs;
        // The chosen files are gathered on the UI thread, before any background work.
        var files = Selection.ChosenFiles(fs.Root).ToList();
        if (files.Count == 0)
        {
            SaveError = "No files are chosen. Go back and tick the files or folders to save.";
            return;
        }

        Step = DiskStep.Saving;
        SavePercent = 0;
        SaveStatus = "Starting…";
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        Progress<RecoveryProgress> progress = new(p =>
        {
            // For example, 50 MB of 200 MB gives 25. Without a byte total, 3 of 12 files also
            // gives 25, and Math.Max keeps a zero count from dividing by zero.
            SavePercent = p.TotalBytes > 0
                ? 100.0 * p.Bytes / p.TotalBytes
                : 100.0 * p.Done / Math.Max(1, p.Total);
            SaveStatus = $"{p.Done:N0} of {p.Total:N0} files · {p.File}";
        });
        try
        {
            _result = await Task.Run(() =>
            {
                // Free demo: only a limited number of files per folder is saved.
                int? limit = isDemo ? Licensing.ItemLimit : null;
                return FileRecovery.Save(fs, files, folder, limit, progress, ct);
            }, ct);
            // A demo save is recorded only when Save returns normally; stopped or failed saves are
            // not counted.
            if (isDemo)
            {
                Licensing.RecordDemoSave();
            }
            ShowResult(_result, folder);
            Step = DiskStep.Done;
        }
        catch (OperationCanceledException)
        {
            SaveError = "Stopped. The files saved so far are kept in the folder.";
            // Both cancellation and failure return to the Save step, so the user can retry or pick
            // another folder.
            Step = DiskStep.Save;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            SaveError = "Saving failed: " + e.Message;
            Step = DiskStep.Save;
        }
    }

    private void ShowResult(RecoveryResult r, string folder)
    {
        ResultFolder = folder;
        var text = new System.Text.StringBuilder()
            .Append(Format.Plural(r.Saved, "file")).Append(" saved (")
            .Append(Format.Size(r.Bytes)).Append(") in ").Append(Format.Duration(r.Elapsed)).Append('.');
        if (r.Failed > 0)
        {
            text.Append(' ').Append(Format.Plural(r.Failed, "file")).Append(" could not be read (see the report).");
        }
        // Bad sectors are reported only when the source is a device rather than an image.
        if (_disk is DeviceSource dev && dev.BadSectors > 0)
        {
            text.Append(" The drive has ").Append(Format.Plural(dev.BadSectors, "unreadable sector"))
                .Append(": copy what matters soon, it may be failing.");
        }
        ResultText = text.ToString();
        // The screen shows the first five errors; BuildReport lists all of them.
        ResultWarnings = string.Join(Environment.NewLine, r.Errors.Take(5));

        ResultLimited = r.SkippedByLimit > 0;
        // The limit text is built every time; ResultLimited tells whether it applies.
        ResultLimitText = $"Free demo: up to {Licensing.ItemLimit} files per folder were saved; "
                          + $"{Format.Plural(r.SkippedByLimit, "more file")} can be recovered. "
                          + $"{Licensing.FreeSavesText} Buy the full version to save them all.";
    }

    [RelayCommand]
    private void OpenOutputFolder()
    {
        if (ResultFolder.Length > 0)
        {
            Shell.Open(ResultFolder);
        }
    }

    [RelayCommand]
    private void ChooseMore() => Step = DiskStep.Files;

    [RelayCommand]
    private void StartOver()
    {
        // Releases the disk and all data read from it, and forgets the last result before going
        // back to the first screen.
        CloseDisk();
        _result = null;
        Step = DiskStep.Source;
    }

    // ------------------------------ report -----------------------------------------

    public string BuildReport()
    {
        var sb = new System.Text.StringBuilder();
        // The header carries the local time; each later section appears only if that stage was
        // reached.
        sb.AppendLine($"{Brand.FullProductName} report  {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Drive: {DiskTitle}");
        foreach (var p in _found)
        {
            sb.AppendLine("  " + p.Describe());
        }
        if (_fs is not null)
        {
            sb.AppendLine($"Opened: {VolumeTitle}: {VolumeSummary}");
        }
        if (_result is not null)
        {
            sb.AppendLine($"Saved to: {ResultFolder}");
            sb.AppendLine(ResultText);
            foreach (var error in _result.Errors)
            {
                sb.AppendLine("  - " + error);
            }
        }
        return sb.ToString();
    }

    // ------------------------------ housekeeping -----------------------------------

    private void CloseDisk()
    {
        // Cancellation is signalled to any running scan, load or save before the disk is disposed.
        _cts?.Cancel();
        _fs = null;
        _disk?.Dispose();
        _disk = null;
        _found.Clear();
        Partitions.Clear();
        Tree.Clear();
        FolderContent.Clear();
        Selection.Clear();
    }

    /// <summary>
    /// Disposing the view model releases the disk through the same path as starting over.
    /// </summary>
    public void Dispose() => CloseDisk();
}
