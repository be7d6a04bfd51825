using System.IO;
using System.Threading;
using BriroNor.Media.Sources;

namespace BriroNor.Disk;

// Support for the file systems that map file data to fixed-size clusters
// through an allocation table (FAT12/16/32 and exFAT).
internal abstract class ClusterFileSystem(ByteSource volume, BootInfo boot) : FileSystem(volume, boot)
{
    protected long ClusterSize = boot.ClusterSize;
    protected long HeapStart;
    protected long ClusterCount;
    protected uint EndOfChain;
    protected uint[] Fat = [];

    /// <summary>
    /// Cluster numbering starts at 2, so cluster 2 is at HeapStart.
    /// </summary>
    protected long ClusterOffset(long cluster) => HeapStart + (cluster - 2) * ClusterSize;
    protected bool ValidCluster(long cluster) => cluster >= 2 && cluster < ClusterCount + 2;

    // Cluster chain starting at `first`, following the FAT until the
    // terminator. Bounded and cycle-checked; `broken` reports an invalid
    // link (cycle, out-of-range pointer, zero link) as opposed to a chain
    // that merely runs into the cluster bitmap limit.
    protected List<uint> Chain(uint first, long max, out bool broken)
    {
        var list = new List<uint>();
        var seen = new HashSet<uint>();
        uint c = first;
        broken = false;
        while (list.Count < max)
        {
            // Out-of-range or repeated clusters end the walk as broken, which stops cycles.
            if (!ValidCluster(c) || !seen.Add(c)) { broken = true; break; }
            list.Add(c);
            // Clusters beyond the loaded table read as a zero link.
            uint next = c < Fat.Length ? Fat[c] : 0;
            if (next >= EndOfChain) break;
            // A zero or one link is broken only if the chain ended short of the size it should
            // cover.
            if (next < 2) { broken = list.Count < max; break; }
            c = next;
        }
        return list;
    }

    // Whether a cluster is still owned by something.
    protected virtual bool ClusterInUse(long cluster) => cluster < Fat.Length && Fat[cluster] != 0;

    // Clusters of a file, from its cluster chain or a linear run. Clusters
    // readable in a keep-going way; broken chains are flagged in `broken`.
    protected List<uint> Clusters(ClusterContent c, out bool broken)
    {
        // Even an empty file is given one cluster, so a 0-byte file with a start cluster still
        // maps it.
        long need = Math.Max(1, (c.Size + ClusterSize - 1) / ClusterSize);
        broken = false;
        if (c.FirstCluster == 0) return [];
        if (!c.Consecutive) return Chain(c.FirstCluster, need, out broken);
        var list = new List<uint>();
        for (long i = 0; i < need && ValidCluster(c.FirstCluster + i); i++)
            list.Add((uint)(c.FirstCluster + i));
        broken = list.Count < need;
        return list;
    }

    protected byte[] ReadClusters(List<uint> clusters, long maxBytes)
    {
        // The buffer is never larger than the clusters found, so short chains give short data.
        var data = new byte[Math.Min(maxBytes, clusters.Count * ClusterSize)];
        for (int i = 0; i < clusters.Count && i * ClusterSize < data.Length; i++)
            Volume.Read(ClusterOffset(clusters[i]), data.AsSpan((int)(i * ClusterSize),
                (int)Math.Min(ClusterSize, data.Length - i * ClusterSize)));
        return data;
    }

    public override void CopyTo(FsNode file, Stream output, CancellationToken ct = default)
    {
        if (file.Content is not ClusterContent c) return;
        var clusters = Clusters(c, out _);
        // Runs of adjacent clusters are copied as one piece, up to 8 MiB each.
        var chunk = new byte[(int)Math.Min(1 << 20, Math.Max(ClusterSize, 4096))];
        long remaining = c.Size;
        for (int i = 0; remaining > 0 && i < clusters.Count; i++)
        {
            int end = i + 1;
            while (end < clusters.Count && clusters[end] == clusters[end - 1] + 1
                                        && (end - i) * ClusterSize < 8 << 20) end++;
            // The last run is trimmed to the file size, so slack in the final cluster is not
            // copied.
            long take = Math.Min(remaining, (end - i) * ClusterSize);
            CopyBytes(ClusterOffset(clusters[i]), take, output, chunk, ct);
            remaining -= take;
            i = end - 1;
        }
        // Whatever the clusters could not cover is written as zeros so the output keeps the stated
        // size.
        if (remaining > 0) WriteZeros(output, remaining, chunk);
    }

    protected void MarkHealth(FsNode node, ClusterContent c)
    {
        node.Size = c.Size;
        node.Content = c;
        var cl = Clusters(c, out bool broken);
        if (broken && c.Size > 0)
            node.Problem = node.Deleted
                ? "The file reaches past the end of the volume; the missing part is filled with zeros."
                : "The file's cluster chain is damaged; the missing part is filled with zeros.";
        // a deleted file whose clusters are in use again may have been overwritten
        if (node.Deleted && cl.Any(x => ClusterInUse(x))) node.MaybeOverwritten = true;
        // Only deleted files with at least one cluster take part in the overlap check.
        if (node.Deleted && cl.Count > 0) _deleted.Add((node, cl));
    }

    // Deleted files and their clusters, checked against each other by MarkOverlaps.
    private readonly List<(FsNode, List<uint>)> _deleted = [];

    /// <summary>
    /// Collapses each deleted file's clusters into runs, [start, end) with end exclusive.
    /// </summary>
    protected void MarkOverlaps()
    {
        var ranges = new List<(long Start, long End, int Owner)>();
        for (int i = 0; i < _deleted.Count; i++)
        {
            var clusters = _deleted[i].Item2;
            for (int k = 0; k < clusters.Count;)
            {
                int p = k + 1;
                while (p < clusters.Count && clusters[p] == clusters[p - 1] + 1) p++;
                ranges.Add((clusters[k], clusters[p - 1] + 1L, i));
                k = p;
            }
        }
        ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
        // One sweep over the sorted runs, keeping the runs still open,
        // finds every overlap between two deleted files.
        var open = new List<(long End, int Owner)>();
        foreach (var (start, end, owner) in ranges)
        {
            // Runs ending at or before this start can no longer overlap anything later.
            open.RemoveAll(x => x.End <= start);
            foreach (var (_, prev) in open)
            {
                // Overlaps within one file are skipped.
                if (prev == owner) continue;
                // the file written earlier is the one displaced
                var (a, b) = (_deleted[owner].Item1, _deleted[prev].Item1);
                // Creation time is preferred, modification time used otherwise; with no time on
                // either side both are flagged.
                if ((a.Created ?? a.Modified) is DateTime ta && (b.Created ?? b.Modified) is DateTime tb)
                {
                    if (ta == tb) { a.MaybeOverwritten = b.MaybeOverwritten = true; continue; }
                    (ta < tb ? a : b).MaybeOverwritten = true;
                    continue;
                }
                a.MaybeOverwritten = b.MaybeOverwritten = true;
            }
            open.Add((end, owner));
        }
        // The list is cleared so a second call does not recheck the same files.
        _deleted.Clear();
    }

    protected static DateTime? DosTime(ushort date, ushort time, int tenMs = 0)
    {
        // DOS dates count years from 1980 and store seconds halved, so a field value of 30 means
        // 60 would be invalid.
        int day = date & 0x1F, mon = (date >> 5) & 0xF, year = 1980 + (date >> 9);
        int sec = (time & 0x1F) * 2, min = (time >> 5) & 0x3F, hour = time >> 11;
        if (day == 0 || mon is 0 or > 12 || hour > 23 || min > 59 || sec > 59 || day > DateTime.DaysInMonth(year, mon))
            return null;
        // The tenMs argument adds hundredths of a second.
        return new DateTime(year, mon, day, hour, min, sec).AddMilliseconds(tenMs * 10);
    }
}
