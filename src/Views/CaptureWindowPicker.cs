/*
 * Finds the top-level window under the cursor and lets the user pick it from a transparent,
 * topmost overlay that spans the whole virtual screen. AtPoint starts at GetTopWindow of the
 * desktop and steps with GetWindow command 2. It skips the overlay itself, hidden, minimized,
 * cloaked, desktop, taskbar and untitled windows, and returns the first remaining window that
 * contains the point. The picker runs this lookup on every mouse move and click, maps the window's
 * pixel rectangle into overlay coordinates to draw an outline, and on click stores the target in
 * Result and closes. Escape closes with Result still null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AIExplorer.Views;

/// <summary>
/// SelectionPoint holds the cursor position in screen pixels, exactly as AtPoint received it.
/// </summary>
public sealed record CaptureWindowTarget(nint Handle, Point SelectionPoint, string Title);

public static class CaptureWindows
{
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint window, out RECT rect);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern nint GetTopWindow(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder title, int count);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int count);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, uint attribute, out int value, int size);

    /// <summary>
    /// Throws IOException when GetWindowRect fails or the rectangle has zero or negative width or
    /// height, for example when Right equals Left.
    /// </summary>
    public static System.Drawing.Rectangle Bounds(nint window)
    {
        if (!GetWindowRect(window, out var rect) || rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            throw new IOException("선택한 창을 찾을 수 없습니다.");
        return System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    /// <summary>
    /// Returns null when no window qualifies; excluded is the overlay's own handle, so the overlay
    /// never picks itself.
    /// </summary>
    public static CaptureWindowTarget? AtPoint(Point point, nint excluded)
    {
        for (var current = GetTopWindow(nint.Zero); current != nint.Zero; current = GetWindow(current, 2))
        {
            if (current == excluded || !IsWindowVisible(current) || IsIconic(current)) continue;
            // The window is skipped only when the attribute query succeeds (returns 0) and reports
            // a non-zero value; if the query fails, the window stays a candidate.
            if (DwmGetWindowAttribute(current, 14, out var cloaked, 4) == 0 && cloaked != 0) continue;
            if (!GetWindowRect(current, out var rect)) continue;
            // Containment is half-open, so a point exactly at Right or Bottom lies outside the
            // window.
            if (point.X < rect.Left || point.X >= rect.Right || point.Y < rect.Top || point.Y >= rect.Bottom) continue;
            var className = new StringBuilder(128);
            GetClassName(current, className, className.Capacity);
            var shell = className.ToString();
            // Desktop and taskbar class names are skipped so that clicks on the background pass
            // through to nothing rather than selecting the shell.
            if (shell is "Progman" or "WorkerW" or "Shell_TrayWnd") continue;
            var title = new StringBuilder(512);
            GetWindowText(current, title, title.Capacity);
            // An untitled window does not stop the search, so a titled window further along the
            // walk that also contains the point can be returned instead.
            if (title.Length > 0) return new CaptureWindowTarget(current, point, title.ToString());
        }
        return null;
    }
}

public sealed class CaptureWindowPicker : Window
{
    /// <summary>
    /// Virtual screen bounds in pixels; Left and Top can be negative when a monitor sits left of or
    /// above the primary.
    /// </summary>
    private readonly System.Drawing.Rectangle bounds;
    private readonly Canvas canvas = new() { Background = Brushes.Transparent };
    private readonly Rectangle outline = new()
    {
        Stroke = new SolidColorBrush(Color.FromRgb(0, 120, 215)), StrokeThickness = 3,
        Fill = new SolidColorBrush(Color.FromArgb(15, 0, 120, 215)), Visibility = Visibility.Collapsed,
        IsHitTestVisible = false,
    };
    private readonly TextBlock title;
    private CaptureWindowTarget? hover;
    public CaptureWindowTarget? Result { get; private set; }

    public CaptureWindowPicker(Window owner, bool scrolling)
    {
        Owner = owner;
        bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Topmost = true;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0));
        Cursor = System.Windows.Input.Cursors.Cross;
        Width = bounds.Width;
        Height = bounds.Height;
        Left = bounds.Left;
        Top = bounds.Top;
        var root = new Grid();
        Content = root;
        root.Children.Add(canvas);
        canvas.Children.Add(outline);
        title = new TextBlock
        {
            Text = scrolling ? "스크롤할 영역이 있는 창을 클릭하세요 · Esc 취소" : "캡처할 창을 클릭하세요 · Esc 취소",
            Foreground = Brushes.White, FontFamily = PopupPresentation.TextFont, FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
        };
        root.Children.Add(new Border
        {
            Child = title, Background = new SolidColorBrush(Color.FromArgb(235, 32, 32, 32)),
            CornerRadius = new CornerRadius(7), Padding = new Thickness(18, 10, 18, 10),
            Margin = new Thickness(30), MaxWidth = 650, VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false,
        });
        // Once the native handle exists, this sets the window to the exact pixel virtual-screen
        // rectangle, while the WPF Left, Top, Width and Height above are in device-independent
        // units.
        SourceInitialized += (_, _) => SetWindowPos(new WindowInteropHelper(this).Handle, nint.Zero,
            bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x0044);
        MouseMove += delegate { UpdateTarget(); };
        // The target is looked up again at click time. A click over no qualifying window leaves
        // the overlay open.
        MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
        {
            UpdateTarget();
            if (hover is null) return;
            Result = hover;
            e.Handled = true;
            Close();
        };
        KeyDown += delegate(object _, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        };
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int width, int height, uint flags);

    private void UpdateTarget()
    {
        // The return value is ignored; the point is in screen pixels, the same space as
        // GetWindowRect.
        _ = CaptureWindows.GetCursorPos(out var point);
        hover = CaptureWindows.AtPoint(new Point(point.X, point.Y),
            new WindowInteropHelper(this).Handle);
        if (hover is null)
        {
            outline.Visibility = Visibility.Collapsed;
            return;
        }
        var rect = CaptureWindows.Bounds(hover.Handle);
        // The scale maps pixels to overlay units. For example, with a 3840-pixel-wide virtual
        // screen and an overlay ActualWidth of 1920, scaleX is 0.5, so a window at pixel left 1000
        // with bounds.Left 0 is drawn at canvas left 500.
        var scaleX = ActualWidth / bounds.Width;
        var scaleY = ActualHeight / bounds.Height;
        // Subtracting bounds.Left and bounds.Top shifts screen coordinates so that the virtual
        // screen's corner becomes canvas origin 0,0.
        Canvas.SetLeft(outline, (rect.Left - bounds.Left) * scaleX);
        Canvas.SetTop(outline, (rect.Top - bounds.Top) * scaleY);
        outline.Width = rect.Width * scaleX;
        outline.Height = rect.Height * scaleY;
        outline.Visibility = Visibility.Visible;
        title.Text = hover.Title + "\n클릭하여 캡처 · Esc 취소";
    }
}
