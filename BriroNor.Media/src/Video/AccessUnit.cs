/*
 * Immutable record of one access unit's byte range, key flag, order-reset flag, Poc and FrameNum.
 */
namespace BriroNor.Media.Video;

internal readonly record struct AccessUnit(
    long Offset,
    int Size,
    bool IsKey,
    bool ResetsOrder,
    int Poc,
    int FrameNum);
