/*
 * Tracks every open MainWindow with its native handle and makes at most one of them the capture
 * target, which owns a global hotkey with id 8801. Activate moves that registration from the old
 * target to the new one, and Detach hands the target to the last remaining window. Windows in
 * testing mode never touch the system hotkey.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AIExplorer;

public static class ExplorerWindows
{
    private static readonly Dictionary<MainWindow, nint> windows = new();
    private static MainWindow? captureTarget;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint h, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint h, int id);
    public static int Count => windows.Count;
    public static MainWindow? CaptureTarget => captureTarget;
    public static void Attach(MainWindow window, nint handle)
    {
        windows[window] = handle;
        if (captureTarget is null) Activate(window);
    }
    public static void Activate(MainWindow window)
    {
        if (!windows.ContainsKey(window) || captureTarget == window) return;
        if (captureTarget is not null && windows.TryGetValue(captureTarget, out var old) && !captureTarget.Testing) UnregisterHotKey(old, 8801);
        captureTarget = window;
        // Modifiers 1, 2 and 0x4000 are Alt, Control and no-repeat. If registration fails, the
        // window tells the user to use the capture icon.
        if (!window.Testing && !RegisterHotKey(windows[window], 8801, 1 + 2 + 0x4000, (uint)System.Windows.Forms.Keys.S))
            window.Notify("캡처 단축키가 사용 중입니다. 캡처 아이콘을 이용하세요.");
    }
    public static void Detach(MainWindow window)
    {
        if (windows.Remove(window, out var handle) && !window.Testing) UnregisterHotKey(handle, 8801);
        if (captureTarget == window)
        {
            captureTarget = null;
            if (windows.Keys.LastOrDefault() is { } replacement) Activate(replacement);
        }
        // If the closing window was the application's main window, the first remaining window
        // takes over.
        if (Application.Current.MainWindow == window && windows.Count > 0) Application.Current.MainWindow = windows.Keys.First();
    }
}
