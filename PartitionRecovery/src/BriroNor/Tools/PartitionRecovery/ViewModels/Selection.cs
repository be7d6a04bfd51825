using BriroNor.Disk;

namespace BriroNor.Tools.PartitionRecovery.ViewModels;

/// <summary>The files chosen for saving, with their count and size. Folders are not kept: a folder is chosen through its files.</summary>
public sealed class Selection
{
    private readonly HashSet<FsNode> _chosen = [];

    /// <summary>Raised after every change.</summary>
    public event Action? Changed;

    public int Files => _chosen.Count;
    public long Bytes { get; private set; }

    public void Clear()
    {
        _chosen.Clear();
        Bytes = 0;
        Changed?.Invoke();
    }

    /// <summary>Chooses or drops a file, or every file in a folder and in the folders below it.</summary>
    public void Set(FsNode node, bool include)
    {
        foreach (var file in node.SelfAndDescendants().Where(n => !n.IsDirectory))
        {
            // Only a real change moves the size, so choosing a file twice counts it once.
            if (include ? _chosen.Add(file) : _chosen.Remove(file))
            {
                Bytes += include ? file.Size : -file.Size;
            }
        }
        Changed?.Invoke();
    }

    /// <summary>The chosen files at or below <paramref name="root"/>, in the tree's order.</summary>
    public IEnumerable<FsNode> ChosenFiles(FsNode root) =>
        root.SelfAndDescendants().Where(n => !n.IsDirectory && _chosen.Contains(n));
}
