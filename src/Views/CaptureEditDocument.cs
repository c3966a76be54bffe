/*
 * Holds a captured bitmap and a list of vector marks, and turns every edit into one undoable step.
 * Each mutator calls Before to push a snapshot of the image and a copy of the marks onto the undo
 * stack, then changes state, then calls Done to bump Revision and raise Changed. Crop, rotate,
 * flip and adjust first flatten the marks into pixels through Export, then clear the list. Draw
 * and DrawMark render the image and marks, and Export uses them to produce the flattened result.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIExplorer.Views;

/// <summary>
/// Kind selects the rendering: text is anchored at Points[0]; ellipse, circle and rectangle span
/// Points[0] to Points[^1]; arrow runs from first to last point; pen, highlight and any other kind
/// draw as a polyline.
/// </summary>
public sealed record CaptureMark(string Kind, Point[] Points, Color Color, double Width, string Text = "", double FontSize = 24);

/// <summary>Image plus undoable editing operations; owns mutation, independent of WPF event wiring.</summary>
public sealed class CaptureEditDocument
{
    public event Action? Changed;
    /// <summary>
    /// Both stacks hold full snapshots, and Before clears redo, so a new edit after an undo
    /// discards the redo history.
    /// </summary>
    readonly Stack<State> undo = new(), redo = new();
    readonly List<CaptureMark> marks = new();
    public CaptureEditDocument(BitmapSource image) => this.image = image;
    BitmapSource image;
    public int Width => image.PixelWidth; public int Height => image.PixelHeight;
    public IReadOnlyList<CaptureMark> Marks => marks;
    public bool CanUndo => undo.Count > 0; public bool CanRedo => redo.Count > 0;
    public int Revision { get; private set; }
    /// <summary>
    /// ToArray copies the marks so later list changes leave the snapshot intact; the image
    /// reference itself is shared.
    /// </summary>
    State Current() => new(image, marks.ToArray());
    void Before() { undo.Push(Current()); redo.Clear(); }
    void Restore(State state) { image = state.Image; marks.Clear(); marks.AddRange(state.Marks); Revision++; Changed?.Invoke(); }
    void Done() { Revision++; Changed?.Invoke(); }
    /// <summary>
    /// Empty point arrays are rejected because Bounds indexes or takes the minimum of the points.
    /// </summary>
    public void Add(CaptureMark mark) { if (mark.Points.Length == 0) return; Before(); marks.Add(mark); Done(); }
    /// <summary>
    /// The current state goes onto the redo stack before the popped snapshot replaces it, so Redo
    /// can return to it.
    /// </summary>
    public void Undo() { if (undo.Count == 0) return; redo.Push(Current()); Restore(undo.Pop()); }
    public void Redo() { if (redo.Count == 0) return; undo.Push(Current()); Restore(redo.Pop()); }
    public void Replace(BitmapSource bitmap) { Before(); image = bitmap; marks.Clear(); Done(); }
    /// <summary>
    /// Scans from the last mark, the one drawn on top, and removes at most one mark per call.
    /// </summary>
    public void Erase(Point point, double radius = 18) {
        for (int index = marks.Count - 1; index >= 0; index--) {
            var mark = marks[index]; var bounds = Bounds(mark); bounds.Inflate(radius, radius);
            // Strokes are hit within radius plus stroke width of any sample point, e.g. width 4
            // and radius 18 gives 22; other kinds are hit inside their bounds grown by the radius.
            bool hit = mark.Kind is "pen" or "highlight" ? mark.Points.Any(p => (p - point).Length < radius + mark.Width) : bounds.Contains(point);
            if (!hit) continue; Before(); marks.RemoveAt(index); Done(); return;
        }
    }
    /// <summary>
    /// Text size is estimated, not measured: "Hi" at 24 gives width max(24, 2*24*0.8)=38.4 and
    /// height 36.
    /// </summary>
    internal static Rect Bounds(CaptureMark mark) { var p = mark.Points; if (mark.Kind == "text") return new Rect(p[0], new Size(Math.Max(mark.FontSize, mark.Text.Length * mark.FontSize * 0.8), mark.FontSize * 1.5)); return new Rect(new Point(p.Min(v => v.X), p.Min(v => v.Y)), new Point(p.Max(v => v.X), p.Max(v => v.Y))); }
    public void Crop(Rect selection) {
        // Origin is floored and size ceiled, then clipped to the image: selection (10.4, 5.6,
        // 100.2, 50.1) on 200x100 gives x=10, y=5, w=101, h=51.
        selection.Intersect(new Rect(0, 0, Width, Height)); var x = Math.Max(0, (int)Math.Floor(selection.Left)); var y = Math.Max(0, (int)Math.Floor(selection.Top));
        var w = Math.Min(Width - x, (int)Math.Ceiling(selection.Width)); var h = Math.Min(Height - y, (int)Math.Ceiling(selection.Height));
        // Selections under 3 pixels either way are ignored; the snapshot is pushed only after the
        // crop is built, so a failing crop leaves history unchanged.
        if (w < 3 || h < 3) return; var crop = new CroppedBitmap(Export(), new Int32Rect(x, y, w, h)); crop.Freeze(); Before(); image = crop; marks.Clear(); Done();
    }
    public void Rotate() => Transform(new RotateTransform(90));
    public void Flip() => Transform(new ScaleTransform(-1, 1));
    /// <summary>
    /// Source is Export, so marks are baked into the transformed pixels before the list is cleared.
    /// </summary>
    void Transform(Transform transform) { var value = new TransformedBitmap(Export(), transform); value.Freeze(); Before(); image = value; marks.Clear(); Done(); }
    /// <summary>
    /// live is an in-progress mark drawn on top; replaceIndex hides the stored mark it previews, as
    /// during a move or resize.
    /// </summary>
    public void Draw(DrawingContext dc, CaptureMark? live = null, int replaceIndex = -1) {
        // The clip keeps marks inside the image area and is balanced by the Pop below.
        dc.DrawImage(image, new Rect(0, 0, Width, Height)); dc.PushClip(new RectangleGeometry(new Rect(0, 0, Width, Height)));
        for (int i = 0; i < marks.Count; i++) if (i != replaceIndex) DrawMark(dc, marks[i]);
        if (live != null) DrawMark(dc, live); dc.Pop();
    }
    public static void DrawMark(DrawingContext dc, CaptureMark mark) {
        // Highlights keep the mark's RGB but use a fixed alpha of 90.
        var p = mark.Points; if (p.Length == 0) return; var brush = new SolidColorBrush(mark.Kind == "highlight" ? Color.FromArgb(90, mark.Color.R, mark.Color.G, mark.Color.B) : mark.Color);
        var pen = new Pen(brush, mark.Width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        if (mark.Kind == "text") { var text = new FormattedText(mark.Text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(PopupPresentation.TextFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), mark.FontSize, brush, 1); dc.DrawText(text, p[0]); return; }
        // Circles are not forced square here; only ResizePreview squares them.
        if (mark.Kind is "ellipse" or "circle") { var bounds = new Rect(p[0], p[^1]); dc.DrawEllipse(null, pen, new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2), bounds.Width / 2, bounds.Height / 2); return; }
        if (mark.Kind == "rectangle") { dc.DrawRectangle(null, pen, new Rect(p[0], p[^1])); return; }
        // The head is a filled triangle with its tip at the last point, length max(10, 4*Width)
        // and half-base 0.45 of that: width 3 gives 12 long and 5.4 to each side. Vectors of
        // length 1 or less get no head.
        if (mark.Kind == "arrow") { dc.DrawLine(pen, p[0], p[^1]); var normal = p[^1] - p[0]; if (normal.Length > 1) { normal.Normalize(); var wing = new Vector(-normal.Y, normal.X); var size = Math.Max(10, mark.Width * 4); var left = p[^1] - normal * size + wing * size * 0.45; var right = p[^1] - normal * size - wing * size * 0.45; var head = new StreamGeometry(); using (var ctx = head.Open()) { ctx.BeginFigure(p[^1], true, true); ctx.LineTo(left, true, false); ctx.LineTo(right, true, false); } dc.DrawGeometry(brush, null, head); } return; }
        // A single-point stroke becomes a dot whose diameter is the stroke width.
        if (p.Length == 1) { dc.DrawEllipse(brush, null, p[0], mark.Width / 2, mark.Width / 2); return; }
        var geometry = new StreamGeometry(); using (var ctx = geometry.Open()) { ctx.BeginFigure(p[0], false, false); ctx.PolyLineTo(p.Skip(1).ToArray(), true, false); } dc.DrawGeometry(null, pen, geometry);
    }
    /// <summary>
    /// At 96 DPI one device-independent unit is one pixel, so the render matches the image's pixel
    /// size; with no marks the image is returned as is.
    /// </summary>
    public BitmapSource Export() { if (marks.Count == 0) return image; var visual = new DrawingVisual(); using (var dc = visual.RenderOpen()) Draw(dc); var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Freeze(); return bitmap; }
    public void MoveMark(int index, Vector delta) { if (index < 0 || index >= marks.Count) return; Before(); var m = marks[index]; marks[index] = m with { Points = m.Points.Select(p => p + delta).ToArray() }; Done(); }
    /// <summary>
    /// Unlike Bounds, text is measured with the same typeface DrawMark uses, each side at least 1;
    /// HitTest and ResizePreview use this box, Erase uses Bounds.
    /// </summary>
    internal static Rect EditableBounds(CaptureMark mark) => mark.Kind == "text"
        ? new Rect(mark.Points[0], new Size(Math.Max(1, new FormattedText(mark.Text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(PopupPresentation.TextFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), mark.FontSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace), Math.Max(1, new FormattedText(mark.Text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(PopupPresentation.TextFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), mark.FontSize, Brushes.Black, 1).Height))) : Bounds(mark);
    /// <summary>
    /// Points are compared with SequenceEqual because record equality would compare array
    /// references; an unchanged mark adds no undo step.
    /// </summary>
    public void ReplaceMark(int index, CaptureMark replacement) { if (index < 0 || index >= marks.Count || (marks[index].Kind == replacement.Kind && marks[index].Color == replacement.Color && marks[index].Width == replacement.Width && marks[index].Text == replacement.Text && marks[index].FontSize == replacement.FontSize && marks[index].Points.SequenceEqual(replacement.Points))) return; Before(); marks[index] = replacement; Done(); }
    public void ResizeMark(int index, Rect bounds) { if (index >= 0 && index < marks.Count) ReplaceMark(index, ResizePreview(marks[index], bounds)); }
    /// <summary>
    /// Targets under 1 pixel return the mark unchanged, which ReplaceMark then skips; circles
    /// shrink to a square on the smaller side.
    /// </summary>
    internal static CaptureMark ResizePreview(CaptureMark mark, Rect target) { if (target.Width < 1 || target.Height < 1) return mark; if (mark.Kind == "circle") { var side = Math.Min(target.Width, target.Height); target = new Rect(target.Location, new Size(side, side)); }
        var source = EditableBounds(mark); var sx = target.Width / Math.Max(1, source.Width); var sy = target.Height / Math.Max(1, source.Height);
        // Text moves to the target corner and scales its font by the smaller factor: 60x32 to
        // 120x48 gives min(2, 1.5), so 24 becomes 36, clamped to 8–500.
        if (mark.Kind == "text") return mark with { Points = new[] { target.TopLeft }, FontSize = Math.Clamp(mark.FontSize * Math.Min(sx, sy), 8, 500) };
        // Each point maps linearly from the source box to the target box: 10 right of source.Left
        // with sx 2 lands 20 right of target.Left.
        return mark with { Points = mark.Points.Select(p => new Point(target.Left + (p.X - source.Left) * sx, target.Top + (p.Y - source.Top) * sy)).ToArray() };
    }
    /// <summary>
    /// Returns the topmost mark whose box, grown by the tolerance, contains the point, or -1.
    /// </summary>
    public int HitTest(Point point, double tolerance = 10) { for (int i = marks.Count - 1; i >= 0; i--) { var b = EditableBounds(marks[i]); b.Inflate(tolerance, tolerance); if (b.Contains(point)) return i; } return -1; }
    public void RemoveMark(int index) { if (index < 0 || index >= marks.Count) return; Before(); marks.RemoveAt(index); Done(); }
    public void Adjust(double angle, double horizontal, double vertical) {
        var matrixTransform = new TransformGroup(); matrixTransform.Children.Add(new RotateTransform(angle)); matrixTransform.Children.Add(new SkewTransform(horizontal, vertical));
        // Rotating 90 degrees maps 200x100 to x -100..0, y 0..200, so the output is 100x200 and is
        // shifted right by 100.
        var destination = matrixTransform.TransformBounds(new Rect(0, 0, Width, Height));
        int w = (int)Math.Ceiling(destination.Width), h = (int)Math.Ceiling(destination.Height);
        // Oversized results throw before any state changes.
        if (w < 1 || h < 1 || w > 32000 || h > 32000 || (long)w * h > 60_000_000) throw new IOException("변형 후 이미지가 너무 큽니다. 크롭하거나 기울임 값을 줄여 주세요.");
        var source = Export(); var correction = matrixTransform.Value; correction.Translate(-destination.Left, -destination.Top);
        // White fills the corners the rotated or skewed image leaves uncovered.
        var visual = new DrawingVisual(); using (var dc = visual.RenderOpen()) { dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h)); dc.PushTransform(new MatrixTransform(correction)); dc.DrawImage(source, new Rect(0, 0, Width, Height)); dc.Pop(); }
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Freeze(); Before(); image = bitmap; marks.Clear(); Done();
    }
    sealed record State(BitmapSource Image, CaptureMark[] Marks);
}
