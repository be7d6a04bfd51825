namespace BriroNor.Disk;

/// <summary>Where an NTFS data stream lies: its runs, or the record that holds it resident.</summary>
internal sealed class NtfsStream
{
    public long Size { get; set; }
    public long ValidSize { get; set; }
    public bool Encrypted { get; set; }
    public List<Run> Runs { get; } = [];

    /// <summary>Clusters per compression unit, 0 when the stream is not compressed.</summary>
    public long CompressionUnit { get; set; }

    /// <summary>The stream's name, kept for resident data.</summary>
    public string Name { get; set; } = "";

    /// <summary>The record holding the data when it is resident, else -1.</summary>
    public long ResidentRecord { get; set; } = -1;
}
