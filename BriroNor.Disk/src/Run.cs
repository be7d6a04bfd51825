namespace BriroNor.Disk;

/// <summary>A run of clusters of an NTFS stream: from cluster Vcn of the file, Length clusters at Lcn of the volume (-1 for a hole).</summary>
internal sealed record Run(long Vcn, long Lcn, long Length);
