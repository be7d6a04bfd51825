/*
 * Locates file data by first cluster, byte size and whether the clusters are contiguous.
 */
namespace BriroNor.Disk;

internal sealed record ClusterContent(uint FirstCluster, long Size, bool Consecutive);
