namespace BriroNor.Disk;

/// <summary>A file or folder of an opened volume.</summary>
public sealed class FsNode(string name, bool isDirectory)
{
    private readonly List<FsNode> _children = [];

    public string Name { get; } = name;
    public bool IsDirectory { get; } = isDirectory;
    public bool Deleted { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }
    public long Size { get; set; }

    /// <summary>Where the data lies, in the reader's own terms.</summary>
    public object? Content { get; set; }

    /// <summary>Why the saved file may not be whole, or null.</summary>
    public string? Problem { get; set; }

    /// <summary>A deleted file whose space is in use again.</summary>
    public bool MaybeOverwritten { get; set; }

    internal FsNode? Parent { get; private set; }
    public IReadOnlyList<FsNode> Children => _children;

    /// <summary>The path inside the volume, "/" for the root.</summary>
    public string Path => Parent is null ? "/" : Parent.Parent is null ? "/" + Name : Parent.Path + "/" + Name;

    public void Add(FsNode child)
    {
        child.Parent = this;
        _children.Add(child);
    }

    public IEnumerable<FsNode> SelfAndDescendants()
    {
        var stack = new Stack<FsNode>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            for (int i = node._children.Count - 1; i >= 0; i--) stack.Push(node._children[i]);
        }
    }
}
