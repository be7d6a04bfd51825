using System.ComponentModel;
using BriroNor.Disk;

namespace BriroNor.Tools.PartitionRecovery.ViewModels;

/// <summary>A file or folder as the tree and the file list show it; its tick box reads and sets the selection.</summary>
public sealed class NodeItem(FsNode node, Selection selection) : INotifyPropertyChanged
{
    private PropertyChangedEventHandler? _propertyChanged;
    private List<NodeItem>? _folders;
    private bool _isExpanded;

    public FsNode Node { get; } = node;
    public bool IsDirectory => Node.IsDirectory;

    /// <summary>The root has no name of its own, so it shows as "/", as its path does.</summary>
    public string Name => Node.Name.Length > 0 ? Node.Name : "/";

    public bool IsDeleted => Node.Deleted;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded != value)
            {
                _isExpanded = value;
                _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }
    }

    /// <summary>
    /// The subfolders for the tree, made on first use so only the opened part of a large tree is
    /// built. They are kept, so the same folder is always the same item.
    /// </summary>
    public IReadOnlyList<NodeItem> Folders =>
        _folders ??= [.. Node.Children.Where(c => c.IsDirectory).Select(c => new NodeItem(c, selection))];

    /// <summary>
    /// Ticked when all its files are chosen, clear when none are (an empty folder too), and null
    /// (the box half-filled) for a folder with some. Ticking or clearing it does the same to every
    /// file below.
    /// </summary>
    public bool? IsChecked
    {
        get
        {
            var files = Node.SelfAndDescendants().Count(n => !n.IsDirectory);
            var chosen = selection.ChosenFiles(Node).Count();
            return chosen == 0 ? false : chosen == files ? true : null;
        }
        set => selection.Set(Node, value == true);
    }

    /// <summary>
    /// The item follows the selection only while something listens to it, so the items of a folder
    /// the list has left are not kept alive (and told of every change) by the selection's event.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged
    {
        add
        {
            if (_propertyChanged is null)
            {
                selection.Changed += OnSelectionChanged;
            }
            _propertyChanged += value;
        }
        remove
        {
            _propertyChanged -= value;
            if (_propertyChanged is null)
            {
                selection.Changed -= OnSelectionChanged;
            }
        }
    }

    private void OnSelectionChanged() =>
        _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
}
