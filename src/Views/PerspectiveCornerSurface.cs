/*
 * Shows a bitmap scaled to fit inside the element and lets the user drag four corner handles over
 * it, keeping the corners in image pixel coordinates. The mouse handlers convert between screen
 * and pixel positions through ImageBox and Display. The dragging index links the down, move, up
 * and capture-loss handlers. Every corner change, by drag or SetPoints, redraws and raises
 * Changed, while setting Valid only redraws with a different outline colour.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Interop;

namespace AIExplorer.Views;

public sealed class PerspectiveCornerSurface : FrameworkElement
{
    private readonly BitmapSource image;
    private readonly int width;
    private readonly int height;
    /// <summary>
    /// Corner positions in image pixels, drawn in array order 0 to 3 as a closed shape.
    /// </summary>
    private Point[] points;
    /// <summary>
    /// Index of the handle being dragged, or -1 when no drag is active.
    /// </summary>
    private int dragging = -1;
    private bool valid = true;

    public event Action? Changed;
    /// <summary>
    /// Returns a copy, so callers cannot change the corners except through SetPoints.
    /// </summary>
    public Point[] Points => points.ToArray();
    public bool Valid { get => valid; set { valid = value; InvalidateVisual(); } }

    public PerspectiveCornerSurface(BitmapSource image, int width, int height)
    {
        this.image = image;
        this.width = width;
        this.height = height;
        points = PerspectiveTransform.RectangleCorners(width, height);
        Focusable = true;
        ClipToBounds = true;

        MouseLeftButtonDown += (_, e) =>
        {
            // Only a press near a handle starts a drag; capturing the mouse keeps move events
            // arriving even outside the element.
            dragging = Hit(e.GetPosition(this));
            if (dragging < 0) return;
            Focus();
            CaptureMouse();
            e.Handled = true;
            InvalidateVisual();
        };
        MouseMove += (_, e) =>
        {
            var position = e.GetPosition(this);
            // If the button was released without an up event reaching the element, the drag ends
            // here instead.
            if (dragging >= 0 && e.LeftButton != MouseButtonState.Pressed)
            {
                dragging = -1;
                ReleaseMouseCapture();
                return;
            }
            if (dragging < 0)
            {
                Cursor = Hit(position) >= 0 ? Cursors.SizeAll : Cursors.Arrow;
                return;
            }
            var box = ImageBox();
            // Inverse of Display, clamped so a corner cannot leave the image: with a 600 px box at
            // left 26 and a 300 px wide image, X=326 gives 300/600*299 = 149.5.
            var x = Math.Clamp((position.X - box.Left) / box.Width * (width - 1), 0, width - 1);
            var y = Math.Clamp((position.Y - box.Top) / box.Height * (height - 1), 0, height - 1);
            points[dragging] = new Point(x, y);
            InvalidateVisual();
            Changed?.Invoke();
            e.Handled = true;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (dragging < 0) return;
            dragging = -1;
            ReleaseMouseCapture();
            e.Handled = true;
            InvalidateVisual();
        };
        // Capture can be taken away from outside, so the drag is dropped here too.
        LostMouseCapture += (_, _) => { dragging = -1; InvalidateVisual(); };
    }

    public void SetPoints(IReadOnlyList<Point> value)
    {
        // Only count and finiteness are checked; coordinates are not clamped to the image.
        if (value.Count != 4 || value.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
            throw new ArgumentException("유효한 네 개의 모서리를 지정해 주세요.");
        points = value.ToArray();
        InvalidateVisual();
        Changed?.Invoke();
    }

    private Rect ImageBox()
    {
        // Fits the image inside a 26 px margin on each side, keeping its aspect ratio: a 652 by
        // 452 element with a 300 by 200 image gives scale 2 and a 600 by 400 box at (26, 26).
        var scale = Math.Max(0.0001, Math.Min(Math.Max(1, ActualWidth - 52) / width, Math.Max(1, ActualHeight - 52) / height));
        var imageWidth = width * scale;
        var imageHeight = height * scale;
        return new Rect((ActualWidth - imageWidth) / 2, (ActualHeight - imageHeight) / 2, imageWidth, imageHeight);
    }

    private Point Display(Point p)
    {
        var box = ImageBox();
        return new Point(box.Left + p.X / (width - 1) * box.Width, box.Top + p.Y / (height - 1) * box.Height);
    }

    private int Hit(Point position)
    {
        var nearest = -1;
        // Handles farther than 16 units are ignored; the strict comparison keeps the lower index
        // on ties.
        var distance = 16.0;
        for (var index = 0; index < 4; index++)
        {
            var d = (Display(points[index]) - position).Length;
            if (d >= distance) continue;
            distance = d;
            nearest = index;
        }
        return nearest;
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(232, 238, 234)), null, new Rect(RenderSize));
        var box = ImageBox();
        dc.DrawImage(image, box);

        var outline = new StreamGeometry();
        using (var c = outline.Open())
        {
            c.BeginFigure(Display(points[0]), true, true);
            for (var index = 1; index < 4; index++) c.LineTo(Display(points[index]), true, false);
        }

        // EvenOdd turns the quadrilateral into a hole, so only the image area outside the
        // selection is dimmed.
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        group.Children.Add(new RectangleGeometry(box));
        group.Children.Add(outline);
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(100, 0, 0, 0)), null, group);

        var brush = valid ? new SolidColorBrush(Color.FromRgb(37, 126, 94)) : Brushes.IndianRed;
        // A wider white stroke under the coloured one keeps the outline visible on any image.
        dc.DrawGeometry(null, new Pen(Brushes.White, 4), outline);
        dc.DrawGeometry(null, new Pen(brush, 2), outline);

        for (var index = 0; index < 4; index++)
        {
            var p = Display(points[index]);
            // The dragged handle is filled with the outline colour.
            dc.DrawEllipse(dragging == index ? brush : Brushes.White, new Pen(brush, 2.5), p, 7, 7);
            var text = new FormattedText(
                (index + 1).ToString(),
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(PopupPresentation.TextFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                12,
                brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point(p.X + 10, p.Y - 21));
        }
    }
}
