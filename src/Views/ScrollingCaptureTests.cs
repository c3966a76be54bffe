/*
 * Result of a scrolling capture: the stitched bitmap, the frame count, whether the scroll position
 * was restored, and an optional per-frame trace.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace AIExplorer.Views;

public sealed record ScrollFrameTrace(
    double Before,
    double After,
    double ViewSize,
    double Expected,
    int Offset,
    int Header,
    int Footer);

public sealed record ScrollingCaptureResult(
    BitmapSource Image,
    int Frames,
    bool RestoredPosition,
    IReadOnlyList<ScrollFrameTrace>? Trace = null);
