namespace BriroNor.Media.Photos;

/// <summary>A picture found in a recovery source.</summary>
public sealed record FoundPhoto(int Id, long Offset, long Length, string Format, string Extension, int Width, int Height, DateTime? Taken)
{
    /// <summary>e.g. "1280 × 960", or empty when the format does not say.</summary>
    public string Dimensions => Width > 0 && Height > 0 ? $"{Width} × {Height}" : "";
}
