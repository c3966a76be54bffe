/*
 * Builds a 29 × 29 line-art icon for one capture mode. Each branch strokes simple shapes with one
 * shared rounded pen on a grid whose coordinates fall between 2 and 30. The drawing is frozen and
 * wrapped in an Image whose uniform stretch fits the drawing's bounds into the fixed size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIExplorer.Views;

/// <summary>
/// Small vector icons for the capture modes.
/// </summary>
public static class CaptureModeIcons
{
    public static Image Create(CaptureMode mode)
    {
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            var pen = new Pen(
                new SolidColorBrush(Color.FromRgb(0x30, 0x63, 0x5B)),
                1.8)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            // Local helper that strokes one straight segment with the shared pen into the open
            // drawing context, so it can only be called while dc is open.
            void Line(double x, double y, double x2, double y2) =>
                dc.DrawLine(pen, new System.Windows.Point(x, y), new(x2, y2));

            if (mode == CaptureMode.Region)
            {
                // Dashing a clone keeps the shared pen solid for the corner brackets drawn after
                // the rectangle.
                var dash = pen.Clone();
                dash.DashStyle = DashStyles.Dash;
                dc.DrawRectangle(null, dash, new Rect(4, 5, 24, 22));
                Line(2, 8, 2, 2);
                Line(2, 2, 8, 2);
                Line(24, 30, 30, 30);
                Line(30, 30, 30, 24);
            }
            else if (mode == CaptureMode.Window)
            {
                dc.DrawRoundedRectangle(null, pen, new Rect(3, 5, 26, 22), 2, 2);
                Line(3, 11, 29, 11);
                // The small dot is filled with the pen's brush and given no outline, so at radius
                // 0.8 it reads as a point rather than a ring.
                dc.DrawEllipse(pen.Brush, null, new System.Windows.Point(7, 8), .8, .8);
                Line(23, 8, 26, 8);
            }
            else if (mode == CaptureMode.FullScreen)
            {
                dc.DrawRoundedRectangle(null, pen, new Rect(3, 3, 26, 20), 2, 2);
                Line(16, 23, 16, 28);
                Line(10, 29, 22, 29);
                Line(7, 10, 7, 7);
                Line(7, 7, 11, 7);
                Line(25, 16, 25, 19);
                Line(21, 19, 25, 19);
            }
            else // ScrollCapture
            {
                dc.DrawRoundedRectangle(null, pen, new Rect(3, 3, 26, 26), 2, 2);
                Line(3, 9, 29, 9);
                Line(9, 14, 16, 14);
                Line(9, 19, 16, 19);
                Line(9, 24, 16, 24);
                Line(23, 13, 23, 25);
                Line(20, 22, 23, 25);
                Line(23, 25, 26, 22);
            }
        }

        // Freezing makes the drawing read-only, which lets WPF share it and use it across threads.
        drawing.Freeze();
        return new Image
        {
            Source = new DrawingImage(drawing),
            Width = 29,
            Height = 29,
            Stretch = Stretch.Uniform
        };
    }
}
