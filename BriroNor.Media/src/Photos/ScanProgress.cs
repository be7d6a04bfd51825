namespace BriroNor.Media.Photos;

/// <summary>How far a scan has got, and how many pictures it has found so far.</summary>
public readonly record struct ScanProgress(long BytesScanned, long BytesTotal, int Found);
