namespace AIExplorer;

public enum CaptureMode { Region, Window, FullScreen, ScrollingWindow }

/// <summary>
/// How a capture runs: the mode, whether the preview editor opens, and the delay before taking it.
/// </summary>
public sealed record CaptureOptions(CaptureMode Mode, bool Preview, int DelaySeconds);
