using BriroNor.Disk;
using BriroNor.UI;

namespace BriroNor.Tools.PartitionRecovery.ViewModels;

/// <summary>A found partition as the partition list shows it; <c>index</c> is its place in that list.</summary>
public sealed class PartitionItem(FoundPartition partition, int index)
{
    public FoundPartition Partition { get; } = partition;
    public bool CanOpen => Partition.CanOpen;
    public bool IsLost => Partition.IsLost;
    public bool HasNote => Partition.Note is not null;

    /// <summary>A lost partition has no number in a table, so it is named by its place in the list.</summary>
    public string Title =>
        Partition.IsWholeVolume ? "Whole volume"
        : Partition.IsLost ? $"Lost partition {index + 1}"
        : $"Partition {Partition.Number}";

    public string Size => Format.Size(Partition.Length);

    public string Subtitle => Size;

    /// <summary>The label, where the partition comes from and where it starts.</summary>
    public string Details
    {
        get
        {
            var parts = new List<string>();
            if (Partition.Boot is { Label.Length: > 0 } boot)
            {
                parts.Add($"\"{boot.Label}\"");
            }
            parts.Add(Partition.Table is not null ? $"{Partition.Table}: {Partition.TypeName}"
                : Partition.IsWholeVolume ? "No partition table"
                : "Found by the deep scan");
            parts.Add($"starts at sector {Partition.Offset / 512:N0}");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>The scanner's note and what is wrong with the volume, one per line.</summary>
    public string Warning
    {
        get
        {
            var lines = new List<string>();
            if (Partition.Note is not null)
            {
                lines.Add(Partition.Note);
            }
            if (Partition.FromBackup)
            {
                lines.Add("Its boot sector is damaged: it is read through the backup copy");
            }
            if (Partition.Truncated)
            {
                lines.Add("It goes on past the end of the drive: files near its end may be missing");
            }
            return string.Join(Environment.NewLine, lines);
        }
    }

    public bool HasWarning => Warning.Length > 0;

    /// <summary>The file system, or why the partition cannot be opened.</summary>
    public string Badge => Partition.Boot?.KindName ?? "Unreadable";
}
