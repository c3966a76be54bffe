/*
 * Shows a borderless, topmost window over the whole virtual screen that displays a frozen
 * screenshot and lets the user drag out a rectangle, then exposes that part of the screenshot as
 * Result. Mouse handlers read the cursor in physical screen pixels with GetCursorPos and clamp the
 * drag to the virtual screen through Selection. Draw then scales those pixels to the window's
 * logical size, cuts a hole in a dimming layer and places a white outline. On release, a selection
 * of at least 3×3 pixels is cut out by Crop and the window closes; Esc closes it with Result left
 * null.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Point = System.Drawing.Point;
using WinForms = System.Windows.Forms;

namespace AIExplorer.Views;

public sealed class CaptureRegionPicker : Window
{
    /// <summary>
    /// Virtual-screen bounds in physical pixels, read once at construction; Left and Top can be
    /// negative when a monitor sits left of or above the primary one.
    /// </summary>
    readonly Rectangle screen;
    readonly System.Windows.Media.Imaging.BitmapSource snapshot;
    readonly System.Windows.Shapes.Path shade;
    readonly System.Windows.Shapes.Rectangle outline;
    readonly Canvas overlay;
    readonly TextBlock hint;
    /// <summary>
    /// Drag origin in screen pixels; it is non-null only between a left-button press and its
    /// release, and the move and up handlers ignore events while it is null.
    /// </summary>
    Point? start;

    /// <summary>
    /// Stays null when the window closes through Esc or without a valid drag.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource? Result { get; private set; }

    public CaptureRegionPicker(Window owner, System.Windows.Media.Imaging.BitmapSource image)
    {
        Owner = owner;
        screen = WinForms.SystemInformation.VirtualScreen;
        snapshot = image;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Topmost = true;
        ShowInTaskbar = false;
        Cursor = System.Windows.Input.Cursors.Cross;
        Left = screen.Left; Top = screen.Top; Width = screen.Width; Height = screen.Height;
        shade = new() { Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(100, 0, 0, 0)), IsHitTestVisible = false };
        outline = new()
        {
            Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 1.5,
            IsHitTestVisible = false, Visibility = Visibility.Collapsed
        };
        overlay = new();
        hint = new TextBlock
        {
            Text = "마우스로 영역을 드래그하세요 · Esc 취소", Foreground = System.Windows.Media.Brushes.White,
            FontFamily = PopupPresentation.TextFont, FontSize = 14
        };
        var host = new Grid();
        Content = host;
        // Fill stretches the snapshot across the window, so its pixels line up with the physical
        // screen whatever the display scaling. Children are added image first, then overlay, then
        // hint, so the hint draws on top.
        host.Children.Add(new System.Windows.Controls.Image { Source = snapshot, Stretch = System.Windows.Media.Stretch.Fill, IsHitTestVisible = false });
        host.Children.Add(overlay);
        overlay.Children.Add(shade);
        overlay.Children.Add(outline);
        host.Children.Add(new Border
        {
            Child = hint, Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 32, 32, 32)),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(18, 10, 18, 10),
            Margin = new Thickness(24), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top, IsHitTestVisible = false
        });
        // The window bounds are set again in physical pixels once a handle exists, because the WPF
        // Left, Top, Width and Height above are device-independent units and would be off on
        // scaled displays.
        SourceInitialized += (_, _) => SetWindowPos(new WindowInteropHelper(this).Handle, nint.Zero,
            screen.Left, screen.Top, screen.Width, screen.Height, SwpNoZOrder | SwpShowWindow);
        // Any resize, including the one from SetWindowPos, resets to a fully shaded view with no
        // outline.
        SizeChanged += (_, _) => Draw(null);
        MouseLeftButtonDown += (_, e) =>
        {
            // GetCursorPos is used instead of WPF mouse positions so the points share the pixel
            // space of screen and snapshot. Capturing the mouse keeps the move and up events
            // coming to this window.
            CaptureWindows.POINT point; CaptureWindows.GetCursorPos(out point); start = new Point(point.X, point.Y);
            CaptureMouse(); e.Handled = true;
        };
        MouseMove += (_, _) =>
        {
            if (start is null) return;
            CaptureWindows.POINT point; CaptureWindows.GetCursorPos(out point);
            Draw(Selection(start.Value, new Point(point.X, point.Y), screen));
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (start is null) return;
            CaptureWindows.POINT point; CaptureWindows.GetCursorPos(out point);
            var rectangle = Selection(start.Value, new Point(point.X, point.Y), screen);
            ReleaseMouseCapture(); start = null;
            // Anything under 3 pixels on either side counts as a stray click; the hint changes and
            // the picker stays open for another drag.
            if (rectangle.Width >= 3 && rectangle.Height >= 3)
            {
                Result = Crop(snapshot, rectangle, screen); Close();
            }
            else
            {
                hint.Text = "조금 더 넓은 영역을 드래그하세요 · Esc 취소";
                Draw(null);
            }
            e.Handled = true;
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    /// <summary>
    /// Orders the two corners and clips the result to bounds. Example: a=(500,300), b=(100,400),
    /// bounds 0,0,1920,1080 gives FromLTRB(100,300,500,400), which is 400×100 at (100,300). With no
    /// overlap, Intersect returns an empty rectangle.
    /// </summary>
    internal static System.Drawing.Rectangle Selection(Point a, Point b, Rectangle bounds)
    {
        var rectangle = System.Drawing.Rectangle.FromLTRB(
            Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        return System.Drawing.Rectangle.Intersect(rectangle, bounds);
    }

    /// <summary>
    /// Converts screen coordinates to image coordinates by subtracting the screen origin, so the
    /// image must have the screen's pixel size. Example: screen left −1920 and selection left −1800
    /// give x 120. An empty intersection throws ArgumentException, and the frozen result is
    /// immutable.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapSource Crop(
        System.Windows.Media.Imaging.BitmapSource image, Rectangle selected, Rectangle screen)
    {
        var rectangle = System.Drawing.Rectangle.Intersect(selected, screen);
        if (rectangle.Width < 1 || rectangle.Height < 1)
            throw new System.ArgumentException("선택 영역이 비어 있습니다.");
        var cropped = new System.Windows.Media.Imaging.CroppedBitmap(image,
            new System.Windows.Int32Rect(rectangle.Left - screen.Left, rectangle.Top - screen.Top,
                rectangle.Width, rectangle.Height));
        cropped.Freeze();
        return cropped;
    }

    /// <summary>
    /// Null shades everything and hides the outline. Otherwise pixels are scaled to DIPs: at 200%
    /// scaling, ActualWidth 1280 over 2560 pixels gives scaleX 0.5, so a selection left of 400 px
    /// lands at 200.
    /// </summary>
    void Draw(Rectangle? rectangle)
    {
        var full = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
        if (rectangle is null)
        {
            shade.Data = full;
            outline.Visibility = Visibility.Collapsed;
            return;
        }
        double scaleX = ActualWidth / screen.Width, scaleY = ActualHeight / screen.Height;
        var selected = rectangle.Value;
        var logical = new Rect(
            (selected.Left - screen.Left) * scaleX,
            (selected.Top - screen.Top) * scaleY,
            selected.Width * scaleX,
            selected.Height * scaleY);
        // Exclude subtracts the selection from the full rectangle, so only the area outside it is
        // dimmed.
        shade.Data = new System.Windows.Media.CombinedGeometry(
            System.Windows.Media.GeometryCombineMode.Exclude,
            full,
            new System.Windows.Media.RectangleGeometry(logical));
        Canvas.SetLeft(outline, logical.Left);
        Canvas.SetTop(outline, logical.Top);
        outline.Width = logical.Width;
        outline.Height = logical.Height;
        outline.Visibility = Visibility.Visible;
        // The hint reports the size in physical pixels, not in the logical size drawn.
        hint.Text = $"{selected.Width:N0} × {selected.Height:N0} px · 마우스를 놓으면 캡처 · Esc 취소";
    }

    const uint SwpNoZOrder = 0x0004, SwpShowWindow = 0x0040;
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int height, uint flags);
}
