/*
 * Drives the partition recovery view model through its steps (Source, Partitions, Files, Save,
 * Done) on disk images built with sfdisk, mkfs and mtools, and checks what each screen shows. The
 * helpers stack in order: Disk builds an image, Scanned adds it and runs the scan, Opened then
 * opens the selected partition, and Save moves to the save step, sets the folder and saves. Each
 * view model counts its free saves in its own file unless a test passes a path, which lets one
 * test carry the used count over to a second model. Some tests mount volumes and attach loop
 * devices.
 */
using BriroNor.Core.Licensing;
using BriroNor.Tools.PartitionRecovery.ViewModels;
using BriroNor.UI;
using Xunit;

namespace BriroNor.Tests;

/// <summary>The partition recovery screens, driven as the window drives them, on disks made by mkfs.vfat, mtools and sfdisk.</summary>
public class ViewModelTests
{
    /// <summary>
    /// Loaded once and shared by every view model built here; only the tool's id and name are
    /// given.
    /// </summary>
    private static readonly Branding Brand = Branding.Load(new ToolInfo { Id = "partition", Name = "Partition Recovery" });

    /// <summary>
    /// A 20 MiB MBR disk: partition 1 is FAT12 "DATA" with readme.txt, docs/a.txt, docs/gone.txt
    /// (deleted), keep/x.txt and many/f01…f30.txt; partition 2 is marked Linux and holds nothing.
    /// </summary>
    internal static string Disk()
    {
        var folder = TestTools.TempFolder();
        var image = Path.Combine(folder, "disk.img");
        TestTools.Run("truncate", "-s", "20M", image);
        // Sectors are 512 bytes, so partition 1 starts at 1 MiB and spans 16384 sectors (8 MiB),
        // and partition 2 starts right after it at 18432 and takes the rest: 40960 − 18432 = 22528
        // sectors, the "11 MB" the scan test expects. The image path reaches the script as $0.
        TestTools.Run("sh", "-c", "printf 'label: dos\\nstart=2048, size=16384, type=1\\nstart=18432, type=83\\n' | sfdisk -q \"$0\"", image);
        // The offset is in sectors and matches partition 1's start; 8192 blocks of 1 KiB fill its
        // 8 MiB exactly.
        TestTools.Run("mkfs.vfat", "--offset=2048", "-n", "DATA", image, "8192");
        var files = Path.Combine(folder, "files");
        foreach (var dir in new[] { "docs", "keep", "many" }) Directory.CreateDirectory(Path.Combine(files, dir));
        File.WriteAllText(Path.Combine(files, "readme.txt"), "read me");
        File.WriteAllText(Path.Combine(files, "docs", "a.txt"), "hello");
        File.WriteAllText(Path.Combine(files, "docs", "gone.txt"), "bye");
        File.WriteAllText(Path.Combine(files, "keep", "x.txt"), "x");
        // Thirty files so one folder holds more than the 25 per folder that the demo save writes.
        for (var i = 1; i <= 30; i++) File.WriteAllText(Path.Combine(files, "many", $"f{i:D2}.txt"), $"{i}");
        // The "@@" suffix tells mtools to find the file system 1 MiB into the image, where
        // partition 1 starts.
        var fat = image + "@@1M";
        // readme.txt, two files in docs, one in keep and thirty in many make the 34 files the file
        // list counts.
        TestTools.Run("mcopy", "-s", "-i", fat, Path.Combine(files, "readme.txt"), Path.Combine(files, "docs"),
            Path.Combine(files, "keep"), Path.Combine(files, "many"), "::/");
        // The deletion leaves gone.txt as the volume's one deleted file.
        TestTools.Run("mdel", "-i", fat, "::/docs/gone.txt");
        return image;
    }

    /// <summary>
    /// A fresh temp save counter by default keeps free saves used in one test from showing in
    /// another.
    /// </summary>
    private static PartitionRecoveryViewModel NewModel(string? counter = null) =>
        new(Brand, new TrialCounter(counter ?? Path.Combine(TestTools.TempFolder(), "saves")));

    private static async Task<PartitionRecoveryViewModel> Scanned(string image, string? counter = null)
    {
        var vm = NewModel(counter);
        vm.AddImageFile(image);
        await vm.ScanCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>The disk's first partition opened, at the file list.</summary>
    private static async Task<PartitionRecoveryViewModel> Opened(string image, string? counter = null)
    {
        var vm = await Scanned(image, counter);
        await vm.OpenPartitionCommand.ExecuteAsync(null);
        // Checked here so a failed open shows up at once, not as a puzzling failure later in the
        // test.
        Assert.Equal(DiskStep.Files, vm.Step);
        return vm;
    }

    private static async Task Save(PartitionRecoveryViewModel vm, string folder)
    {
        // GoToSave fills in a default folder ending in "Recovered files", so the given folder is
        // set after it.
        vm.GoToSaveCommand.Execute(null);
        vm.OutputFolder = folder;
        await vm.SaveCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task ScanListsThePartitionsWithTitlesSizesAndNotes()
    {
        using var vm = await Scanned(Disk());

        Assert.Equal(DiskStep.Partitions, vm.Step);
        Assert.True(vm.Steps[1].IsCurrent);
        Assert.False(vm.DeepScanDone);
        // Partition 2 is listed even though nothing can be read from it.
        Assert.StartsWith("2 partitions found.", vm.PartitionsSummary);
        var (fat, linux) = (vm.Partitions[0], vm.Partitions[1]);
        Assert.Equal(("Partition 1", "8 MB", "FAT12", true, false), (fat.Title, fat.Size, fat.Badge, fat.CanOpen, fat.HasWarning));
        Assert.Contains("\"DATA\"", fat.Details);
        Assert.Equal(("Partition 2", "11 MB", "Unreadable", false), (linux.Title, linux.Size, linux.Badge, linux.CanOpen));
        Assert.True(linux.HasNote && linux.HasWarning);
        Assert.Equal("Not a Windows file system", linux.Warning);
        // The first partition that can be opened is the one selected.
        Assert.Same(fat, vm.SelectedPartition);
    }

    [Fact]
    public async Task ImageWithNoReadablePartitionGoesOnIntoTheDeepScan()
    {
        // A FAT volume 1 MiB into a disk whose first sector is empty: no table lists it.
        var folder = TestTools.TempFolder();
        var image = Path.Combine(folder, "lost.img");
        var fat = Path.Combine(folder, "fat.img");
        // -C creates a new 2 MiB file holding only the FAT volume.
        TestTools.Run("mkfs.vfat", "-C", "-n", "OLD", fat, "2048");
        TestTools.Run("truncate", "-s", "4M", image);
        // seek=1 with 1 MiB blocks places the volume at 1 MiB; notrunc keeps the image at 4 MiB,
        // and its first sector stays zero.
        TestTools.Run("dd", $"if={fat}", $"of={image}", "bs=1M", "seek=1", "conv=notrunc", "status=none");

        using var vm = await Scanned(image);

        Assert.Equal(DiskStep.Partitions, vm.Step);
        // The quick scan found no partition, so the deep scan ran and its find is the only entry.
        Assert.True(vm.DeepScanDone);
        var lost = Assert.Single(vm.Partitions);
        Assert.True(lost.IsLost && lost.CanOpen);
        Assert.Equal("Lost partition 1", lost.Title);
        Assert.Contains("Found by the deep scan", lost.Details);
        Assert.Same(lost, vm.SelectedPartition);
    }

    [Fact]
    public async Task UnreadablePathShowsSourceError()
    {
        using var vm = await Scanned(Path.Combine(TestTools.TempFolder(), "missing.img"));

        // The scan ends back on the source step rather than moving on.
        Assert.Equal(DiskStep.Source, vm.Step);
        Assert.StartsWith("The drive could not be opened", vm.SourceError);
        Assert.Empty(vm.Partitions);
    }

    [Fact]
    public async Task ReadErrorInTheQuickScanShowsSourceError()
    {
        // The disk lies on an ext2 volume whose block map beyond the disk's first 48 KiB is broken, so reading there fails.
        var volume = Path.Combine(TestTools.TempFolder(), "ext2.img");
        // 4 KiB blocks and -d copy the folder holding disk.img into the volume, so the disk's
        // first 12 blocks (48 KiB) are mapped directly and the rest through one indirect block.
        TestTools.Run("mkfs.ext2", "-q", "-b", "4096", "-d", Path.GetDirectoryName(Disk())!, volume, "32M");
        // Takes the number of that indirect block from debugfs's "(IND):" field.
        var map = long.Parse(TestTools.Run("debugfs", "-R", "stat /disk.img", volume).Split("(IND):")[1].Split(',')[0]);
        using (var file = File.OpenWrite(volume))
        {
            file.Position = map * 4096;
            // Overwrites the first entry of the indirect block with a block number far past the 32
            // MiB volume's 8192 blocks, so the disk's data beyond 48 KiB can no longer be read.
            file.Write(BitConverter.GetBytes(99999999));
        }
        var mount = TestTools.TempFolder();
        TestTools.Run("mount", "-o", "loop,ro", volume, mount);
        try
        {
            using var vm = await Scanned(Path.Combine(mount, "disk.img"));

            Assert.Equal(DiskStep.Source, vm.Step);
            Assert.StartsWith("Reading the drive failed", vm.SourceError);
            Assert.Empty(vm.Partitions);
        }
        finally
        {
            // Unmounted in finally so a failed assertion does not leave the volume mounted.
            TestTools.Run("umount", mount);
        }
    }

    [Fact]
    public async Task OpenedPartitionShowsItsFilesAndTheSelectionFollowsTicks()
    {
        using var vm = await Opened(Disk());

        // "8 MB" comes from the 16384 sectors of partition 1.
        Assert.Equal("Partition 1 \"DATA\" · 8 MB", vm.VolumeTitle);
        Assert.StartsWith("34 files (", vm.VolumeSummary);
        // The 34 counted files include the deleted gone.txt.
        Assert.EndsWith("1 of them deleted.", vm.VolumeSummary);
        var root = Assert.Single(vm.Tree);
        Assert.Same(root, vm.CurrentFolder);
        Assert.Equal(["readme.txt", "docs", "keep", "many"], vm.FolderContent.Select(i => i.Name));
        Assert.StartsWith("34 files chosen · ", vm.SelectionText);

        // Only the deleted file and the folder leading to it are left.
        vm.OnlyDeleted = true;
        var docs = Assert.Single(vm.FolderContent);
        // Going into a folder also expands its parent in the tree.
        vm.OpenFolder(docs);
        Assert.Same(root.Folders[0], vm.CurrentFolder);
        Assert.True(root.IsExpanded);
        Assert.Equal("/docs", vm.FolderPath);
        var gone = Assert.Single(vm.FolderContent);
        Assert.True(gone.IsDeleted);

        vm.SelectNoneCommand.Execute(null);
        Assert.Equal("Nothing chosen", vm.SelectionText);
        vm.SelectDeletedCommand.Execute(null);
        Assert.StartsWith("1 file chosen · ", vm.SelectionText);
        // A folder with some of its files chosen is half ticked; ticking it takes them all.
        Assert.Equal((true, (bool?)null, (bool?)null), (gone.IsChecked, root.Folders[0].IsChecked, root.IsChecked));
        // Ticking docs takes a.txt as well, giving 2.
        root.Folders[0].IsChecked = true;
        Assert.StartsWith("2 files chosen · ", vm.SelectionText);
        gone.IsChecked = false;
        Assert.StartsWith("1 file chosen · ", vm.SelectionText);
        vm.SelectAllCommand.Execute(null);
        Assert.StartsWith("34 files chosen · ", vm.SelectionText);
        Assert.Equal(true, root.IsChecked);
    }

    [Fact]
    public async Task SaveWritesTheChosenFilesWithinTheDemoLimitAndReports()
    {
        using var vm = await Opened(Disk());
        vm.GoToSaveCommand.Execute(null);
        Assert.Equal(DiskStep.Save, vm.Step);
        Assert.EndsWith("Recovered files", vm.OutputFolder);

        // A blank folder is refused and the step stays at Save.
        vm.OutputFolder = " ";
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Choose a folder on another drive.", DiskStep.Save), (vm.SaveError, vm.Step));

        var output = Path.Combine(TestTools.TempFolder(), "out");
        await Save(vm, output);

        Assert.Equal(DiskStep.Done, vm.Step);
        // 34 files less the 5 in many beyond the 25 per folder limit gives 29.
        Assert.Matches(@"^29 files saved \(.+\) in .+\.", vm.ResultText);
        Assert.Equal(25, Directory.GetFiles(Path.Combine(output, "many")).Length);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(output, "docs", "a.txt")));
        Assert.True(vm.ResultLimited);
        // One of the three free saves is used, leaving 2.
        Assert.Contains("up to 25 files per folder were saved; 5 more files can be recovered. 2 of 3 free saves left.", vm.ResultLimitText);
        var report = vm.BuildReport();
        // The report lists both table entries at the sector starts sfdisk was given.
        foreach (var line in new[] { "Drive: disk.img", "MBR #1 at 2048", "MBR #2 at 18432", "Opened: Partition 1 \"DATA\"", $"Saved to: {output}", vm.ResultText })
            Assert.Contains(line, report);

        vm.ChooseMoreCommand.Execute(null);
        Assert.Equal(DiskStep.Files, vm.Step);
        vm.StartOverCommand.Execute(null);
        Assert.Equal(DiskStep.Source, vm.Step);
        // Starting over empties the file tree too.
        Assert.Empty(vm.Tree);
    }

    [Fact]
    public async Task AfterTheLastFreeSaveSaveCannotExecute()
    {
        var counter = Path.Combine(TestTools.TempFolder(), "saves");
        using var vm = await Opened(Disk(), counter);
        var folder = TestTools.TempFolder();
        // ChooseMore goes back to the file list so the next round can save again.
        for (var i = 0; i < LicenseState.FreeSaves; i++)
        {
            Assert.True(vm.SaveCommand.CanExecute(null));
            await Save(vm, Path.Combine(folder, $"{i}"));
            Assert.Equal(DiskStep.Done, vm.Step);
            vm.ChooseMoreCommand.Execute(null);
        }

        Assert.True(vm.Licensing.DemoUsedUp);
        Assert.False(vm.SaveCommand.CanExecute(null));
        // The count is kept: a new start stays used up, and nothing more is saved.
        using var again = await Opened(Disk(), counter);
        Assert.False(again.SaveCommand.CanExecute(null));
        // Running the command anyway writes nothing and stays at Save.
        await Save(again, Path.Combine(folder, "more"));
        Assert.Equal(DiskStep.Save, again.Step);
        Assert.False(Directory.Exists(Path.Combine(folder, "more")));
    }

    [Fact]
    public async Task SaveRefusesAFolderOnTheDeviceBeingReadAlsoThroughALink()
    {
        var image = Disk();
        var mount = TestTools.TempFolder();
        // -P asks the kernel to create p1 and p2 for the image's partitions; --show prints the
        // device name.
        var device = TestTools.Run("losetup", "-f", "--show", "-P", image).Trim();
        // Where the kernel does not list the partitions itself, partx does.
        try { TestTools.Run("partx", "-u", device); }
        catch (InvalidOperationException) { }
        try
        {
            // Partition 2 takes the folder: a file system the kernel here mounts.
            TestTools.Run("mkfs.ext2", "-q", device + "p2");
            TestTools.Run("mount", device + "p2", mount);
            try
            {
                var link = Path.Combine(TestTools.TempFolder(), "link");
                // A link to the mounted folder checks that a path reached through it is still seen
                // as on the disk being read.
                File.CreateSymbolicLink(link, mount);
                using var vm = NewModel();
                vm.SelectDrive(device);
                await vm.ScanCommand.ExecuteAsync(null);
                await vm.OpenPartitionCommand.ExecuteAsync(null);
                // The second path goes through the link and a folder that does not yet exist.
                foreach (var folder in new[] { Path.Combine(mount, "Recovered files"), Path.Combine(link, "out", "Recovered files") })
                {
                    await Save(vm, folder);
                    Assert.Equal(DiskStep.Save, vm.Step);
                    Assert.StartsWith("Choose a folder on another drive. Saving onto the disk", vm.SaveError);
                    // Back returns to the file list, from where Save calls GoToSave again.
                    vm.BackCommand.Execute(null);
                }
                // Only the file system's own folder is there, so neither refused save wrote
                // anything.
                Assert.Equal(["lost+found"], Directory.GetFileSystemEntries(mount).Select(Path.GetFileName));
            }
            finally
            {
                TestTools.Run("umount", mount);
            }
        }
        finally
        {
            // The loop device is detached even if mounting or the test fails.
            TestTools.Run("losetup", "-d", device);
        }
    }

    [Fact]
    public async Task BackLeadsToTheStepBefore()
    {
        using var vm = await Opened(Disk());
        vm.GoToSaveCommand.Execute(null);

        vm.BackCommand.Execute(null);
        Assert.Equal(DiskStep.Files, vm.Step);
        vm.BackCommand.Execute(null);
        Assert.Equal(DiskStep.Partitions, vm.Step);
        // Going back from the file list keeps the scanned partitions.
        Assert.Equal(2, vm.Partitions.Count);
        vm.BackCommand.Execute(null);
        Assert.Equal(DiskStep.Source, vm.Step);
        Assert.True(vm.Steps[0].IsCurrent);
        // Going back to the source step drops them.
        Assert.Empty(vm.Partitions);
    }
}
