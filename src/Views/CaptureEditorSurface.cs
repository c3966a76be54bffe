/*
 * Hosts an editable image document as a WPF element and turns mouse and key input into edits. Each
 * gesture runs through BeginPointer, then UpdatePointer, then EndPointer. During the gesture a
 * transient live mark is built and drawn in OnRender, and it reaches the document only on release.
 * The current tool string picks the branch. Drawing tools collect points, select moves or resizes
 * a copy of the chosen mark through grips, and crop drags a rectangle that Enter applies.
 * Selection is tracked by index and by object reference so it survives document changes, and the
 * committing flag marks changes this surface made itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIExplorer.Views;

public sealed class CaptureEditorSurface : FrameworkElement
{
    /// <summary>
    /// Points of the stroke being drawn; shape tools keep only the start and the current corner at
    /// indices 0 and 1.
    /// </summary>
    readonly List<Point> points = new();
    /// <summary>
    /// Grip of the active gesture: compass letters for rectangle grips, "start" or "end" for arrow
    /// tips, "move", or empty when there is none.
    /// </summary>
    string handle = "";
    /// <summary>
    /// Mark count seen by the previous DocumentChanged, so an index match is only trusted when the
    /// list length is unchanged.
    /// </summary>
    int lastMarkCount;
    /// <summary>
    /// Preview copy of the mark being drawn or edited, drawn in place of the stored mark; null
    /// outside a gesture.
    /// </summary>
    CaptureMark live;
    /// <summary>
    /// The selected mark object, used to find the selection again after the list changes.
    /// </summary>
    CaptureMark selectedReference;
    /// <summary>
    /// Selected mark as it was when the drag began; every frame is rebuilt from it plus the total
    /// delta, so rounding never accumulates.
    /// </summary>
    CaptureMark gestureMark;
    /// <summary>
    /// Pointer origin of the gesture in document coordinates; null means no gesture is in progress.
    /// </summary>
    Point? start;
    /// <summary>
    /// Crop rectangle at gesture start, resized each frame by the total drag delta.
    /// </summary>
    Rect cropStart;
    /// <summary>
    /// True while this surface writes a mark back itself, so DocumentChanged keeps the selection by
    /// index instead of re-resolving it.
    /// </summary>
    bool committing;

    public CaptureEditDocument Document { get; }
    /// <summary>
    /// Switching tool cancels any gesture and drops the selection unless the new tool is select.
    /// Entering crop resets the crop rectangle to the whole image, and any other tool clears it.
    /// </summary>
    public string Tool { get => tool; set {
        if (tool == value) return; CancelGesture(); tool = value; if (tool != "select") ClearSelection();
        CropSelection = tool == "crop" ? new(0,0,Document.Width,Document.Height) : null; InvalidateVisual(); ToolChanged?.Invoke(); } }
    public Color InkColor { get; set; } = Colors.Crimson;
    public double InkWidth { get; set; } = 4;
    public int SelectedMark { get; private set; } = -1;
    public Rect? CropSelection { get; private set; }
    /// <summary>
    /// Taken from the live preview while dragging, so the dashed frame follows the pointer.
    /// </summary>
    public Rect? SelectionBounds => SelectedMark < 0 || SelectedMark >= Document.Marks.Count ? null : CaptureEditDocument.EditableBounds(live ?? Document.Marks[SelectedMark]);
    internal int SelectionHandleCount => Tool != "select" || SelectedMark < 0 ? 0 :
        Document.Marks[SelectedMark].Kind == "arrow" ? 2 : 8;
    public event Action<Point>? TextRequested;
    public event Action? ToolChanged;
    public event Action? SelectionStyleChanged;

    /// <summary>
    /// Layout zoom, floored at .01 so divisions by it stay finite; at 2x zoom an 8-unit handle
    /// spans 4 document pixels and stays 8 on screen.
    /// </summary>
    double Scale => LayoutTransform is ScaleTransform scale ? Math.Max(.01, scale.ScaleX) : 1;
    string tool = "select";

    public CaptureEditorSurface(CaptureEditDocument document)
    {
        Document = document;
        Focusable = true;
        ClipToBounds = true;
        Document.Changed += DocumentChanged;
        // Mouse capture is taken only when BeginPointer started a drag; text and eraser clicks act
        // at once and return false.
        MouseLeftButtonDown += (_, e) => { Focus(); e.Handled = true; if (BeginPointer(Position(e))) CaptureMouse(); };
        MouseMove += (_, e) => UpdatePointer(Position(e), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        // With no gesture started, the release is left unhandled.
        MouseLeftButtonUp += (_, e) => { if (start is null) return; EndPointer(Position(e), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); ReleaseMouseCapture(); e.Handled = true; };
        // Losing capture abandons the preview without committing anything.
        LostMouseCapture += (_, _) => CancelGesture();
        KeyDown += (_, e) => {
            if (e.Key == Key.Delete && tool == "select" && SelectedMark >= 0) { Document.RemoveMark(SelectedMark); ClearSelection(); e.Handled = true; }
            if (e.Key == Key.Enter && tool == "crop") { ApplyCrop(); e.Handled = true; }
        };
    }

    void DocumentChanged()
    {
        // A change this surface made: re-point the reference at the new object now stored at the
        // same index.
        if (committing && SelectedMark >= 0 && SelectedMark < Document.Marks.Count) selectedReference = Document.Marks[SelectedMark];
        else { CancelGesture();
            // Otherwise look for the previously selected object by reference identity.
            var restored = selectedReference is null ? -1 : Enumerable.Range(0, Document.Marks.Count)
                .FirstOrDefault(i => ReferenceEquals(Document.Marks[i], selectedReference), -1);
            // If identity is lost, the same index is kept only when the count is unchanged and the
            // entry there has equal kind, text and points.
            if (restored < 0 && SelectedMark >= 0 && SelectedMark < Document.Marks.Count && lastMarkCount == Document.Marks.Count
                && selectedReference is not null && Document.Marks[SelectedMark].Kind == selectedReference.Kind && Document.Marks[SelectedMark].Text == selectedReference.Text
                && Document.Marks[SelectedMark].Points.SequenceEqual(selectedReference.Points)) restored = SelectedMark;
            if (restored < 0) ClearSelection(); else { SelectedMark = restored; selectedReference = Document.Marks[restored]; } }
        lastMarkCount = Document.Marks.Count;
        // Any change resets the crop rectangle to the full current image, whose size a crop may
        // have changed.
        if (tool == "crop") CropSelection = new(0,0,Document.Width,Document.Height);
        // Measure is invalidated because MeasureOverride reports the document size.
        InvalidateMeasure(); InvalidateVisual(); SelectionStyleChanged?.Invoke();
    }
    void ClearSelection() { SelectedMark = -1; selectedReference = null; SelectionStyleChanged?.Invoke(); }
    void CancelGesture()
    { start = null; live = null; gestureMark = null; points.Clear(); handle = ""; if (IsMouseCaptured) ReleaseMouseCapture(); InvalidateVisual(); }
    internal void SelectMark(int index)
    {
        // Tool is set first, because its setter cancels gestures and clears the selection for
        // other tools. An out-of-range index clears the selection.
        Tool = "select";
        if (index < 0 || index >= Document.Marks.Count) ClearSelection(); else { SelectedMark = index; selectedReference = Document.Marks[index]; }
        InvalidateVisual(); SelectionStyleChanged?.Invoke();
    }
    public void SelectLast() => SelectMark(Document.Marks.Count - 1);
    public void AddText(Point point, string text)
    { if (string.IsNullOrWhiteSpace(text)) return; Document.Add(new("text", new[] { Clamp(point) }, InkColor, InkWidth, text, Math.Max(16, InkWidth * 6))); SelectLast(); }
    public void SetCrop(Rect rectangle)
    { rectangle.Intersect(new(0,0,Document.Width,Document.Height)); if (rectangle.Width >= 3 && rectangle.Height >= 3) CropSelection = rectangle; InvalidateVisual(); }
    /// <summary>
    /// Switching back to select also clears CropSelection through the Tool setter.
    /// </summary>
    public void ApplyCrop() { if (CropSelection is { } crop) Document.Crop(crop); Tool = "select"; }
    public void CancelCrop() => Tool = "select";

    protected override Size MeasureOverride(Size availableSize) => new(Document.Width, Document.Height);
    protected override void OnRender(DrawingContext dc)
    {
        // The selected index is passed only during a select drag, together with the live preview.
        Document.Draw(dc, live, tool == "select" && start is not null ? SelectedMark : -1);
        if (tool == "select" && SelectionBounds is { } bounds)
        {
            dc.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 1.3 / Scale) { DashStyle = DashStyles.Dash }, bounds);
            var mark = live ?? Document.Marks[SelectedMark];
            var grips = mark.Kind == "arrow" ? new[] { mark.Points[0], mark.Points[^1] } : Handles(bounds);
            foreach (var point in grips) DrawHandle(dc, point);
        }
        if (tool == "crop" && CropSelection is { } crop)
        {
            // Dims everything outside the crop by subtracting it from the full-image rectangle.
            var outside = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new(0,0,Document.Width,Document.Height)), new RectangleGeometry(crop));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(110,0,0,0)), null, outside);
            dc.DrawRectangle(null, new Pen(Brushes.White, 1.5 / Scale), crop);
            foreach (var point in Handles(crop)) DrawHandle(dc, point);
        }
    }
    void DrawHandle(DrawingContext dc, Point point)
    { double s = 8 / Scale; dc.DrawRectangle(Brushes.White, new Pen(Brushes.DodgerBlue, 1 / Scale), new(point.X - s / 2, point.Y - s / 2, s, s)); }
    static Point[] Handles(Rect r) => new[] { r.TopLeft, new(r.Left + r.Width / 2, r.Top), r.TopRight, new(r.Right, r.Top + r.Height / 2),
        r.BottomRight, new(r.Left + r.Width / 2, r.Bottom), r.BottomLeft, new(r.Left, r.Top + r.Height / 2) };
    /// <summary>
    /// Grips are tested in order within 10 screen pixels and the first match wins, so on tiny
    /// rectangles a corner beats a midpoint. The interior returns "move" and anywhere else returns
    /// empty.
    /// </summary>
    string RectHandle(Point point, Rect rect)
    {
        var grips = Handles(rect); string[] names = { "nw", "n", "ne", "e", "se", "s", "sw", "w" }; // eight 8px grips + interior move
        for (int i = 0; i < grips.Length; i++) if ((grips[i] - point).Length <= 10 / Scale) return names[i];
        return rect.Contains(point) ? "move" : "";
    }
    string SelectedHandle(Point point)
    {
        if (SelectedMark < 0 || SelectedMark >= Document.Marks.Count) return "";
        var mark = Document.Marks[SelectedMark];
        if (mark.Kind == "arrow")
        {
            if ((mark.Points[0] - point).Length <= 10 / Scale) return "start";
            if ((mark.Points[^1] - point).Length <= 10 / Scale) return "end";
            return "";
        }
        var grip = RectHandle(point, CaptureEditDocument.EditableBounds(mark));
        // "move" is discarded so a click inside the selected mark falls through to hit testing,
        // which may pick another mark.
        return grip == "move" ? "" : grip;
    }
    Point Clamp(Point point) => new(Math.Clamp(point.X, 0, Document.Width), Math.Clamp(point.Y, 0, Document.Height));
    Point Position(MouseEventArgs e) => Clamp(e.GetPosition(this));
    /// <summary>
    /// Returns whether a drag began; the mouse handler captures only then.
    /// </summary>
    internal bool BeginPointer(Point point)
    {
        var p = Clamp(point);
        CancelGesture();
        if (tool == "text") { TextRequested?.Invoke(p); return false; }
        if (tool == "eraser") { Document.Erase(p, 18 / Scale); return false; }
        if (tool == "select")
        {
            handle = SelectedHandle(p); // resize before replacing the selection with a new hit
            // With no grip under the pointer, hit testing picks a new mark or none, and any hit is
            // dragged as a move.
            if (handle.Length == 0) { int hit = Document.HitTest(p, 8 / Scale); SelectMark(hit); handle = "move"; }
            // A click on empty space clears the selection and starts nothing.
            if (SelectedMark < 0) { InvalidateVisual(); return false; }
            gestureMark = Document.Marks[SelectedMark];
            start = p; InvalidateVisual(); return true;
        }
        // A crop drag starts only on a grip or inside the current rectangle.
        if (tool == "crop") { handle = CropSelection is { } crop ? RectHandle(p, crop) : ""; if (handle.Length == 0) return false;
            cropStart = CropSelection!.Value; start = p; return true; }
        // Drawing tools seed the stroke with the press point and show a preview immediately.
        ClearSelection(); start = p; points.Add(p); UpdateLive(); return true;
    }
    internal void UpdatePointer(Point point, bool shift = false)
    {
        // Without a gesture the pointer only updates the cursor.
        var p = Clamp(point); if (start is not { } origin) { UpdateCursor(p); return; }
        var delta = p - origin;
        if (tool == "select" && gestureMark is not null)
        {
            var bounds = CaptureEditDocument.EditableBounds(gestureMark);
            if (handle == "move")
            {
                // The delta is clamped so the bounds stay inside the image. Math.Max keeps the
                // upper limit at or above the lower when the mark is wider than the image. With
                // left 10 and right 90 on a 100-wide image, dx lies in [-10, 10].
                var move = new Vector(Math.Clamp(delta.X, -bounds.Left, Math.Max(-bounds.Left, Document.Width - bounds.Right)),
                    Math.Clamp(delta.Y, -bounds.Top, Math.Max(-bounds.Top, Document.Height - bounds.Bottom)));
                live = gestureMark with { Points = gestureMark.Points.Select(q => q + move).ToArray() };
            }
            else if (handle is "start" or "end")
            { var moved = gestureMark.Points.ToArray(); moved[handle == "start" ? 0 : moved.Length - 1] = p; live = gestureMark with { Points = moved }; }
            else
            {
                // Circles and text resize uniformly; other kinds stretch each axis.
                live = CaptureEditDocument.ResizePreview(gestureMark,
                    ResizeBounds(bounds, handle, delta, gestureMark.Kind is "circle" or "text"));
            }
            InvalidateVisual(); return;
        }
        if (tool == "crop") { CropSelection = ResizeBounds(cropStart, handle, delta, false); InvalidateVisual(); return; }
        // Pen points closer than one pixel to the previous one are dropped.
        if (tool is "pen" or "highlight") { if ((points[^1] - p).Length >= 1) points.Add(p); }
        else
        {
            if (tool == "circle" || (tool == "ellipse" && shift))
            {
                // The circle side is the larger drag extent, capped by the room to the image edges
                // in the drag direction. From (90,50) to (100,80) on a 100x100 image: extents 10
                // and 30 give 30, room is 10 and 50, so the side is 10 and the end is (100,60).
                double directionX = p.X >= start.Value.X ? 1 : -1, directionY = p.Y >= start.Value.Y ? 1 : -1;
                double limitX = directionX > 0 ? Document.Width - start.Value.X : start.Value.X;
                double limitY = directionY > 0 ? Document.Height - start.Value.Y : start.Value.Y;
                double size = Math.Min(Math.Max(Math.Abs(p.X - start.Value.X), Math.Abs(p.Y - start.Value.Y)), Math.Min(limitX, limitY));
                p = start.Value + new Vector(directionX * size, directionY * size);
            }
            if (points.Count == 1) points.Add(p); else points[1] = p;
        }
        UpdateLive();
    }
    /// <summary>
    /// Returns the rectangle for a grip and total delta, kept inside the image and at least 3
    /// pixels per side where the image allows.
    /// </summary>
    Rect ResizeBounds(Rect original, string grip, Vector delta, bool uniform)
    {
        double left = original.Left, top = original.Top, right = original.Right, bottom = original.Bottom;
        if (grip == "move") { double dx = Math.Clamp(delta.X, -left, Document.Width - right), dy = Math.Clamp(delta.Y, -top, Document.Height - bottom);
            return new(new Point(left + dx, top + dy), new Point(right + dx, bottom + dy)); }
        if (!uniform)
        {
            double minWidth = Math.Min(3, Document.Width), minHeight = Math.Min(3, Document.Height);
            // A too-small original is first widened to the minimum, and pushed back inside if it
            // sits at an edge.
            if (right - left < minWidth) { right = Math.Min(Document.Width, left + minWidth); left = Math.Max(0, right - minWidth); }
            if (bottom - top < minHeight) { bottom = Math.Min(Document.Height, top + minHeight); top = Math.Max(0, bottom - minHeight); }
            // Each compass letter in the grip moves that edge, so corner grips move two.
            if (grip.Contains('w')) left = Math.Clamp(left + delta.X, 0, right - minWidth);
            if (grip.Contains('e')) right = Math.Clamp(right + delta.X, left + minWidth, Document.Width);
            if (grip.Contains('n')) top = Math.Clamp(top + delta.Y, 0, bottom - minHeight);
            if (grip.Contains('s')) bottom = Math.Clamp(bottom + delta.Y, top + minHeight, Document.Height);
            return new(new Point(left, top), new Point(right, bottom)); }
        // Old sizes are floored at 3 so the scale factors never divide by zero.
        double old = Math.Max(3, original.Width), oldHeight = Math.Max(3, original.Height);
        bool west = grip.Contains('w'), east = grip.Contains('e'), north = grip.Contains('n'), south = grip.Contains('s');
        double sizeScale = west ? (old - delta.X) / old : east ? (old + delta.X) / old : 1;
        double heightScale = north ? (oldHeight - delta.Y) / oldHeight : south ? (oldHeight + delta.Y) / oldHeight : 1;
        // On a corner grip the axis with the larger relative change wins. With "se", old size
        // 100x50 and delta (20,5), the factors are 1.2 and 1.1, giving 120x60.
        double requested = west || east ? (north || south ? (Math.Abs(sizeScale - 1) > Math.Abs(heightScale - 1) ? sizeScale : heightScale) : sizeScale) : heightScale;
        // Largest factor that stays inside the image. It is measured from the anchored opposite
        // edge, or, for an axis the grip doesn't move, from the centre as twice the nearer
        // distance to an edge.
        double maxWidth = west ? right / old : east ? (Document.Width - left) / old : 2 * Math.Min(left + old / 2, Document.Width - left - old / 2) / old;
        double maxHeight = north ? bottom / oldHeight : south ? (Document.Height - top) / oldHeight : 2 * Math.Min(top + oldHeight / 2, Document.Height - top - oldHeight / 2) / oldHeight;
        // The lower bound keeps both sides at least 3; the upper bound is never allowed below it.
        requested = Math.Clamp(requested, Math.Max(3 / old, 3 / oldHeight), Math.Max(Math.Max(3 / old, 3 / oldHeight), Math.Min(maxWidth, maxHeight)));
        double width = old * requested, height = oldHeight * requested;
        // The opposite edge stays anchored; without a letter for this axis the shape grows around
        // its centre.
        left = west ? right - width : east ? left : left + (old - width) / 2;
        top = north ? bottom - height : south ? top : top + (oldHeight - height) / 2;
        return new(left, top, width, height);
    }

    internal void EndPointer(Point point, bool shift = false)
    {
        // The release point is applied first so it counts. Gesture state is then cleared before
        // the document changes, so DocumentChanged's CancelGesture finds nothing live.
        if (start is null) return; UpdatePointer(point, shift);
        var finished = live; int editedIndex = SelectedMark; var editedTool = tool;
        start = null; live = null; gestureMark = null; points.Clear(); handle = "";
        // Select edits are written back in place. New marks are added unless a shape or arrow
        // spans under 2 screen pixels from first to last point, as with a plain click. Added
        // shapes become selected, but strokes and text do not.
        if (editedTool == "select" && editedIndex >= 0 && finished is not null)
        {
            // The finally block resets committing even if ReplaceMark throws.
            committing = true; try { Document.ReplaceMark(editedIndex, finished); } finally { committing = false; }
        }
        else if (editedTool is not ("crop" or "select") && finished is not null
                 && (editedTool is not ("rectangle" or "ellipse" or "circle" or "arrow")
                    || (finished.Points.Length >= 2 && (finished.Points[^1] - finished.Points[0]).Length >= 2 / Scale)))
        { Document.Add(finished); if (editedTool is "rectangle" or "ellipse" or "circle" or "arrow") SelectLast(); }
        InvalidateVisual();
    }
    void UpdateCursor(Point point)
    { string grip = tool == "crop" && CropSelection is { } crop ? RectHandle(point, crop) : tool == "select" ? SelectedHandle(point) : "";
        if (tool == "select" && grip.Length == 0 && Document.HitTest(point, 8 / Scale) >= 0) grip = "move";
        Cursor = grip switch { "nw" or "se" => Cursors.SizeNWSE, "ne" or "sw" => Cursors.SizeNESW, "n" or "s" => Cursors.SizeNS,
            "e" or "w" => Cursors.SizeWE, "move" => Cursors.SizeAll, "start" or "end" => Cursors.Cross,
            _ => tool == "select" ? Cursors.Arrow : tool == "text" ? Cursors.IBeam : Cursors.Cross }; }
    /// <summary>
    /// Highlighter width is four times the ink width with a floor of 14, so width 4 gives 16.
    /// </summary>
    void UpdateLive() { live = new CaptureMark(tool, points.ToArray(), InkColor, tool == "highlight" ? Math.Max(14, InkWidth * 4) : InkWidth, "", 24); InvalidateVisual(); }
    public CaptureMark? SelectedStyle => Tool != "select" || SelectedMark < 0 || SelectedMark >= Document.Marks.Count ? null : Document.Marks[SelectedMark];
    /// <summary>
    /// Reverses the width formulas to report the ink width a selected mark came from. A text mark
    /// at font 30 gives 5, and marks at the floors (font 16, highlight 14) give 2.
    /// </summary>
    public double StyleBaseWidth
    {
        get {
            var mark = SelectedStyle; if (mark is null) return InkWidth;
            if (mark.Kind == "text") return Math.Abs(mark.FontSize - 16) >= .01 ? mark.FontSize / 6 : 2;
            if (mark.Kind == "highlight") return Math.Abs(mark.Width - 14) >= .01 ? mark.Width / 4 : 2;
            return mark.Width;
        }
    }
    public void ApplyInkColor(Color color)
    {
        InkColor = color;
        // Updates the default ink and restyles the selected mark, if any.
        if (SelectedStyle is { } mark) ReplaceSelectedStyle(mark with { Color = color });
    }
    public void ApplyInkWidth(double width)
    {
        // Non-finite or non-positive widths are ignored entirely, default included.
        if (!double.IsFinite(width) || width <= 0) return;
        InkWidth = width;
        if (SelectedStyle is { } mark) ReplaceSelectedStyle(mark with { Width = mark.Kind == "highlight" ? Math.Max(14, width * 4) : width,
            FontSize = mark.Kind == "text" ? Math.Max(16, width * 6) : mark.FontSize });
    }
    void ReplaceSelectedStyle(CaptureMark mark)
    {
        // Any gesture is dropped, and committing makes DocumentChanged keep the selection on the
        // restyled mark.
        int index = SelectedMark; CancelGesture(); committing = true;
        try { Document.ReplaceMark(index, mark); } finally { committing = false; }
        InvalidateVisual(); SelectionStyleChanged?.Invoke();
    }
}
