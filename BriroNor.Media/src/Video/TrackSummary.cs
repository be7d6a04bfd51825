/*
 * Immutable per-track summary, shared by diagnosis and repair results.
 */
namespace BriroNor.Media.Video;

public sealed record TrackSummary(
    string Kind, string Codec, int Frames, int FramesInFile,
    double Seconds, int Width, int Height);
