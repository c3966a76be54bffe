/*
 * Builds small 20×20 vector icons by kind name for toolbar images, caching one frozen drawing per
 * kind and handing out a fresh Image element around it on every request. Create normalizes the
 * kind, returns a cached source if one exists, and otherwise draws the icon with brushes derived
 * from the palette, freezes it and stores it. Wrap029 marks every produced Image with a private
 * attached flag, which Owns029 reads back so callers can tell these images from others.
 * Invalidate029 empties the cache so later Create calls redraw with whatever brushes the palette
 * returns then. Images already handed out keep their old source.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIExplorer.Views;

/// <summary>
/// Toolbar-only vector icon factory. It intentionally has no connection to the saved-window
/// taskbar runtime cache, so toolbar styling cannot alter neutral taskbar icons.
/// </summary>
public static class ToolbarIconFactory
{
    /// <summary>
    /// Keyed by the normalized kind with ordinal, case-sensitive comparison. Values are frozen
    /// DrawingImages, so one entry can back any number of Image elements.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> cache029 = new(StringComparer.Ordinal);
    /// <summary>
    /// Private attached flag, false by default. Only Wrap029 sets it, so only images produced here
    /// report true.
    /// </summary>
    private static readonly DependencyProperty OwnIcon029 = DependencyProperty.RegisterAttached(
        "OwnIcon029", typeof(bool), typeof(ToolbarIconFactory), new PropertyMetadata(false));

    public static void Invalidate029() => cache029.Clear();
    /// <summary>
    /// The pattern test treats an unset value (the false default) as not owned.
    /// </summary>
    public static bool Owns029(Image image) => image.GetValue(OwnIcon029) is true;

    /// <summary>
    /// A new Image is needed per call because one UI element can have only one parent, while the
    /// shared ImageSource can be reused.
    /// </summary>
    private static Image Wrap029(ImageSource source, string kind)
    {
        // Not hit-testable, so clicks pass through to the control that hosts the icon. The Tag
        // carries the normalized kind for later inspection.
        var image = new Image
        {
            Width = 20, Height = 20, Source = source, Stretch = Stretch.Uniform,
            IsHitTestVisible = false, Tag = kind
        };
        image.SetValue(OwnIcon029, true);
        return image;
    }

    public static Image Create(string kind)
    {
        // Normalizing before the lookup makes the normalized string both the cache key and the Tag
        // value.
        kind = CommandIconCatalog.Normalize(kind);
        // A cache hit skips all drawing and only wraps the shared frozen source in a new Image.
        if (cache029.TryGetValue(kind, out var source)) return Wrap029(source, kind);

        // Cloning gives brushes this method can change and freeze without touching the palette's
        // own brush. The accent starts as an identical copy of the stroke, and the fill is the
        // same colour at 16% opacity.
        var stroke = FunctionIconPalette.Brush(kind).CloneCurrentValue();
        var accent = stroke.CloneCurrentValue();
        var fill = accent.CloneCurrentValue();
        fill.Opacity = .16;

        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // The base pen and the accent pen differ only in brush. Shapes choose one through the
            // colored flags of the helpers below.
            var pen = new Pen(stroke, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var accentPen = new Pen(accent, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            // This invisible square fixes the drawing bounds to the full 0–20 box. Uniform stretch
            // then scales every icon by the same factor and keeps its offsets, instead of fitting
            // each icon to its own shape bounds.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 20, 20));
            // Parses WPF path markup on every call. A null fill draws outline only, and the fill
            // parameter hides the outer fill, so callers pass it explicitly.
            void G(string data, Brush? fill = null, bool colored = false) => dc.DrawGeometry(fill, colored ? accentPen : pen, Geometry.Parse(data));
            void L(double x, double y, double a, double b, bool colored = false) => dc.DrawLine(colored ? accentPen : pen, new Point(x, y), new Point(a, b));
            // Rounded rectangles always use the base pen with a corner radius of 2.
            void R(double x, double y, double width, double height, Brush? fill = null) => dc.DrawRoundedRectangle(fill, pen, new Rect(x, y, width, height), 2, 2);
            // Draws an accent-coloured horizontal shaft with an open head whose tips sit 2.7 units
            // back and 2.7 units above and below. For example, Arrow(6.5, 13, 14.5) draws a line
            // from 6.5 to 14.5 at y 13 and a head through (11.8, 10.3), (14.5, 13) and (11.8,
            // 15.7).
            void Arrow(double x, double y, double right)
            {
                L(x, y, right, y, true);
                G(FormattableString.Invariant($"M {right - 2.7},{y - 2.7} L {right},{y} L {right - 2.7},{y + 2.7}"), colored: true);
            }

            // The cases compare against the normalized kind. Any kind not listed falls to the
            // default at the end.
            switch (kind)
            {
                case "home": G("M2.5,9 L10,2.5 L17.5,9 M4.5,8 V17 H15.5 V8 M8,17 V12 H12 V17", fill); break;
                case "folder": G("M2.5,6 V16 H17.5 V6 H10 L8,4 H2.5 Z", fill); break;
                case "recycle-bin":
                    G("M3,5.5 H17 M7,5.5 V3 H13 V5.5 M5,5.5 L6,17 H14 L15,5.5", fill);
                    G("M12.5,10 A3,3 0 1 0 12.5,13.5 M12.5,8 V10.5 H10", colored: true);
                    break;
                case "ai-work":
                    G("M9,3 L10.8,7.2 L15,9 L10.8,10.8 L9,15 L7.2,10.8 L3,9 L7.2,7.2 Z", fill);
                    G("M15.8,2.5 V6.5 M13.8,4.5 H17.8 M15.5,12.5 V17.5 M13,15 H18", colored: true);
                    break;
                case "hidden":
                    G("M2,10 Q10,1 18,10 Q10,19 2,10 Z", fill);
                    dc.DrawEllipse(null, pen, new Point(10, 10), 2.5, 2.5);
                    L(3, 17, 17, 3);
                    break;
                case "columns-reset":
                    G("M2.5,5 H17.5 M2.5,15 H17.5 M6,4 V16 M14,4 V16 M3,10 H17 M5,8 L3,10 L5,12 M15,8 L17,10 L15,12");
                    break;
                case "details":
                    G("M7,5 H17 M7,10 H17 M7,15 H17");
                    // The bullets are filled with the stroke brush and have no outline, placed at
                    // x 3.2 on each line's y.
                    foreach (var y in new[] { 5.0, 10, 15 }) dc.DrawEllipse(stroke, null, new Point(3.2, y), 1, 1);
                    break;
                case "tiles":
                    // Loop offsets of 8 with a size of 6 give four squares at (3,3), (11,3),
                    // (3,11) and (11,11), with 2-unit gaps.
                    for (var row = 0; row < 2; row++)
                        for (var column = 0; column < 2; column++)
                            R(3 + 8 * column, 3 + 8 * row, 6, 6, fill);
                    break;
                case "image-edit":
                    R(2.5, 3, 13, 12, fill);
                    dc.DrawEllipse(null, pen, new Point(6, 6.5), 1.2, 1.2);
                    G("M3,12 L7,9 L10,12 M10,17 L11,14 L16.5,8.5 L18.5,10.5 L13,16 Z");
                    break;
                case "select-all":
                    G("M2.5,7 V3 H7 M13,3 H17.5 V7 M17.5,13 V17 H13 M7,17 H2.5 V13 M6,10 L9,13 L14,7");
                    break;
                case "loading":
                    dc.DrawEllipse(fill, pen, new Point(10, 10), 7, 7);
                    G("M10,5.5 V10 L13,12");
                    break;
                case "back": G("M15.5,10 H4.5 M9,5.5 L4.5,10 L9,14.5"); break;
                case "forward": G("M4.5,10 H15.5 M11,5.5 L15.5,10 L11,14.5"); break;
                case "up": G("M10,16 V4 M5.5,8.5 L10,4 L14.5,8.5"); break;
                case "refresh": G("M16.5,8 A7,7 0 1 0 16,14 M16.5,3.5 V8 H12"); break;
                case "plus": G("M10,4 V16 M4,10 H16"); break;
                // The folder outline uses the base pen, and the plus drawn inside it uses the
                // accent pen.
                case "new": G("M2,6 Q2,4 4,4 H8 L10,6 H16 Q18,6 18,8 V16 Q18,18 16,18 H4 Q2,18 2,16 Z", fill); L(12, 10, 12, 15, true); L(9.5, 12.5, 14.5, 12.5, true); break;
                case "new-window": R(2, 5, 13, 12, fill); G("M8,12 L17,3 M12,3 H17 V8", colored: true); break;
                case "workspace": R(2, 3, 16, 14, fill); L(2, 7, 18, 7); L(7, 7, 7, 17); G("M10,10 H15 M12.5,8.5 L15,10 L12.5,12.5", colored: true); break;
                case "cut": dc.DrawEllipse(fill, pen, new Point(5, 14.5), 2.5, 2.5); dc.DrawEllipse(fill, pen, new Point(11.5, 15), 2.5, 2.5); G("M6.5,12.5 L16.5,3 M9.8,12.8 L2.5,4.5"); break;
                case "copy": R(7, 3, 10, 12, fill); G("M4.5,6 H3.5 Q2,6 2,7.5 V16.5 Q2,18 3.5,18 H11.5 Q13,18 13,16.5"); break;
                case "paste": R(3.5, 4.5, 13, 13, fill); dc.DrawRoundedRectangle(null, pen, new Rect(7, 2, 6, 4), 1.5, 1.5); G("M7,10 H13 M7,13.5 H11"); break;
                case "rename": R(1.5, 5, 17, 12); G("M5,14 L7.5,8 L10,14 M6,12 H9 M13,3 H17 M15,3 V17 M13,17 H17"); break;
                case "delete": G("M3,5 H17 M7,5 V3 H13 V5 M5,5 L6,17 Q6,18 7.5,18 H12.5 Q14,18 14,17 L15,5", fill); G("M8.5,8.5 V14.5 M11.5,8.5 V14.5"); break;
                case "share":
                    L(5, 10, 15, 4); L(5, 10, 15, 16);
                    foreach (var p in new[] { new Point(5, 10), new Point(15, 4), new Point(15, 16) }) dc.DrawEllipse(fill, pen, p, 2.4, 2.4);
                    break;
                case "openwith": R(2, 3, 16, 14, fill); G("M2,7 H18 M6,11 H10 M12,11 H15 M6,14 H10"); break;
                case "properties": dc.DrawEllipse(fill, pen, new Point(10, 10), 7.5, 7.5); L(10, 9, 10, 14); dc.DrawEllipse(stroke, null, new Point(10, 6), 1, 1); break;
                case "more": foreach (var x in new[] { 4.0, 10, 16 }) dc.DrawEllipse(stroke, null, new Point(x, 10), 1.25, 1.25); break;
                // The outline alternates between radius 8.3 and 6.7 around the centre (10,10).
                case "settings":
                    const int teeth = 16;
                    var gear = new StreamGeometry();
                    using (var g = gear.Open())
                    {
                        // The loop walks i from 0 through 32 inclusive in steps of π/16 (11.25°),
                        // starting at the top because of the −π/2 shift. The modulo makes i = 32
                        // land on the same point as i = 0.
                        for (var i = 0; i <= teeth * 2; i++)
                        {
                            var angle = i % (teeth * 2) * Math.PI / teeth - Math.PI / 2;
                            // Radii follow the pattern outer, inner, inner, outer for every four
                            // points. Points 3 and 4, 7 and 8, and so on up to 31 and 0 form flat
                            // outer spans, and the inner pairs form the gaps between them.
                            var outer = i % 4 is 0 or 3;
                            var radius = outer ? 8.3 : 6.7;
                            var point = new Point(10 + Math.Cos(angle) * radius, 10 + Math.Sin(angle) * radius);
                            // The first point opens a filled, closed figure, and the later points
                            // add stroked straight segments without smooth joins.
                            if (i == 0) g.BeginFigure(point, true, true); else g.LineTo(point, true, false);
                        }
                    }
                    dc.DrawGeometry(fill, pen, gear);
                    dc.DrawEllipse(null, pen, new Point(10, 10), 2.8, 2.8);
                    break;
                case "favorite": G("M10,2.5 L12.3,7.3 L17.6,8 L13.8,11.8 L14.7,17.1 L10,14.6 L5.3,17.1 L6.2,11.8 L2.4,8 L7.7,7.3 Z", fill); break;
                case "tag": G("M3,3 H10.5 L18,10.5 L10.5,18 L3,10.5 Z", fill); dc.DrawEllipse(null, pen, new Point(7, 7), 1.2, 1.2); break;
                case "compress":
                    // The archive icons use fixed colours of their own rather than the palette
                    // brush, so refreshing the palette does not change them.
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(255, 217, 113)), new Pen(new SolidColorBrush(Color.FromRgb(170, 111, 22)), 1.1), new Rect(2, 4, 14, 14), 2.3, 2.3);
                    dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(255, 237, 174)), null, Geometry.Parse("M3,4 Q2,4 2,6 V8 H16 V6 Q16,4 14,4 H9 L7,2.5 H4 Q3,2.5 3,4 Z"));
                    var zipLine = new Pen(new SolidColorBrush(Color.FromRgb(123, 83, 34)), 1.15) { LineJoin = PenLineJoin.Round };
                    dc.DrawGeometry(null, zipLine, Geometry.Parse("M8,5 V7 H10 V9 H8 V11 H10 V13 H8 V15"));
                    dc.DrawRoundedRectangle(Brushes.White, zipLine, new Rect(7.5, 14.5, 3, 2.5), .7, .7);
                    dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(31, 118, 180)), 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, Geometry.Parse("M17.5,1.5 V7.5 M15,5 L17.5,7.5 L19,6"));
                    break;
                case "extract":
                    dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(255, 218, 132)), new Pen(new SolidColorBrush(Color.FromRgb(170, 111, 22)), 1.1) { LineJoin = PenLineJoin.Round }, Geometry.Parse("M2,7 L8,5 L15,7 V16 L8,18 L2,15 Z M2,7 L8,10 L15,7 M8,10 V18"));
                    dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(255, 239, 192)), new Pen(new SolidColorBrush(Color.FromRgb(170, 111, 22)), 1.1) { LineJoin = PenLineJoin.Round }, Geometry.Parse("M2,7 L.5,9.5 L6.5,12 L8,10 M15,7 L17,9.5 L10,12 L8,10"));
                    dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(31, 118, 180)), 1.9) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, Geometry.Parse("M11.5,8 V1.5 M8.5,4.5 L11.5,1.5 L14.5,4.5"));
                    break;
                case "cleanup": R(2.5, 3, 15, 5, fill); G("M4,8 V16 Q4,18 6,18 H14 Q16,18 16,16 V8 M7.5,11 H12.5 M9,14 H11"); break;
                case "split": R(2, 4, 6.5, 12, fill); R(11.5, 4, 6.5, 12); L(10, 3, 10, 17); break;
                case "copy-across": R(2.5, 2.5, 6.5, 9, fill); G("M1,6 V13 Q1,14.5 2.5,14.5 H6"); R(13.5, 4.5, 5, 11, fill); Arrow(6.5, 13, 14.5); break;
                case "move-across": R(1.5, 4, 5.5, 11, fill); G("M13.5,4 H17 Q18.5,4 18.5,5.5 V14.5 Q18.5,16 17,16 H13.5"); Arrow(4.5, 10, 16); break;
                case "swap": R(1.5, 3, 6, 14, fill); R(12.5, 3, 6, 14, fill); G("M5,7 H15 M12,4 L15,7 L12,10 M15,13 H5 M8,10 L5,13 L8,16"); break;
                case "open": R(2, 5, 13, 12, fill); G("M8,12 L17,3 M12,3 H17 V8"); break;
                case "copypath": R(3, 3, 14, 14, fill); G("M6,12 L9,9 M11,11 L14,8 M7,7 L5,9 A2,2 0 0 0 8,12 L10,10 M10,10 L12,8 A2,2 0 0 0 15,5 L13,7"); break;
                case "reveal": G("M2,6 V16 H18 V6 H10 L8,4 H2 V6", fill); G("M6,11 H14 M11,8 L14,11 L11,14"); break;
                case "backup":
                // Backup and workspace-save share the same drawing but are cached under separate
                // keys.
                case "workspace-save": R(3, 2, 14, 16, fill); R(6, 2, 8, 5); R(6, 11, 8, 7); break;
                case "restore": R(3, 5, 14, 13, fill); G("M10,14 V2 M6,6 L10,2 L14,6"); break;
                case "key": dc.DrawEllipse(fill, pen, new Point(7, 7), 4, 4); G("M10,10 L17,17 M13,13 L15,11 M15,15 L17,13"); break;
                case "pin": G("M6,2 H14 M7,2 V8 L4,12 H16 L13,8 V2 M10,12 V18", fill); break;
                case "qa": dc.DrawRoundedRectangle(fill, pen, new Rect(2, 2, 16, 13), 3, 3); G("M6,15 L4,18 V15 M7,6 A3,2.5 0 0 1 13,6 C13,8 10,8 10,10"); dc.DrawEllipse(stroke, null, new Point(10, 12), .8, .8); break;
                case "tasks": R(2, 2, 16, 16, fill); G("M5,6 L6.5,7.5 L8,5 M10,6 H15 M5,12 L6.5,13.5 L8,11 M10,12 H15"); break;
                case "summary":
                // Summary and document share the same page-with-lines drawing.
                case "document": G("M4,2 H12 L17,7 V18 H4 Z M12,2 V7 H17 M7,10 H14 M7,13 H14 M7,16 H11", fill); break;
                case "filter": G("M2.5,3 H17.5 L12,9 V16 L8,18 V9 Z", fill); break;
                case "search": dc.DrawEllipse(fill, pen, new Point(8.5, 8.5), 5.5, 5.5); L(12.5, 12.5, 17.5, 17.5); break;
                case "index": dc.DrawEllipse(fill, pen, new Point(8.5, 8.5), 5.5, 5.5); L(12.5, 12.5, 17.5, 17.5); G("M6,7 H11 M6,10 H9", colored: true); break;
                case "undo": G("M7,5 L2.5,9 L7,13 M3,9 H12.5 A4.5,4.5 0 0 1 12.5,18"); break;
                case "capture":
                {
                    // A cloned pen receives the dash style, so the shared accent pen stays solid
                    // for anything drawn after it. WPF dash lengths are multiples of the pen
                    // thickness, giving about 3.5-unit dashes and 2.6-unit gaps here.
                    var dashed = accentPen.Clone();
                    dashed.DashStyle = new DashStyle(new[] { 2.2, 1.6 }, 0);
                    dc.DrawRoundedRectangle(fill, dashed, new Rect(5.5, 2, 12, 11), 1.5, 1.5);
                    dc.DrawEllipse(null, pen, new Point(4, 15), 2.4, 2.4);
                    dc.DrawEllipse(null, pen, new Point(10, 16), 2.4, 2.4);
                    G("M5.6,13.2 L14.8,5 M8.5,14.1 L1.8,7.5");
                    break;
                }
                case "moa": R(3, 2.5, 14, 15, fill); L(7, 2.5, 7, 17.5); G("M10,7 H14 M10,10 H14 M10,13 H12", colored: true); break;
                case "preview": R(1.5, 3.5, 17, 13); L(12, 3.5, 12, 16.5); G("M4,7 H9 M4,10 H8 M4,13 H9", colored: true); break;
                // Unknown kinds get the same three dots as "more". This fallback is cached under
                // the unknown kind too.
                default: foreach (var x in new[] { 4.0, 10, 16 }) dc.DrawEllipse(stroke, null, new Point(x, 10), 1.25, 1.25); break;
            }
        }
        // Freezing makes the drawing and image immutable, so the one cached instance can be shared
        // by every Image that Create returns.
        drawing.Freeze();
        var image = new DrawingImage(drawing);
        image.Freeze();
        // Plain assignment stores the entry, replacing any existing one for this key.
        cache029[kind] = image;
        return Wrap029(image, kind);
    }
}
