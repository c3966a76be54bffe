/*
 * Scrolls another window's vertical scroll container through UI Automation, grabs each view and
 * stitches the views into one Bgra32 bitmap. CaptureAsync finds the container with Find, jumps to
 * the top, then repeatedly scrolls by a percent step and grabs the view as a PixelFrame.
 * FixedEdges runs once and FindOffset runs on every step to decide which new rows to keep. The
 * local Append collects those rows as byte chunks and enforces the size limits, and the chunks are
 * joined at the end. The original scroll percent is put back on success, failure or cancellation,
 * and every UIA call goes through Automation so a stalled provider times out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;

namespace AIExplorer.Views;

public static class ScrollingCapture
{
    /// <summary>
    /// Runs the UIA call on the thread pool and waits at most ten seconds, after which WaitAsync
    /// throws TimeoutException; the token cancels both the wait and a task that has not started
    /// yet.
    /// </summary>
    static async Task<T> Automation<T>(Func<T> operation, CancellationToken token)
    {
        // UIA providers occasionally stop answering; never allow a hung
        // operation to block the capture indefinitely.
        return await Task.Run(operation, token).WaitAsync(TimeSpan.FromSeconds(10), token);
    }

    /// <summary>
    /// Rounds inward to whole pixels, so Left 10.4 becomes 11 and Right 210.6 becomes 210, and a
    /// partly covered pixel is never taken; empty, non-finite or smaller than 50 by 60 rectangles
    /// throw IOException.
    /// </summary>
    static Rectangle PixelBounds(Rect rect)
    {
        if (rect.IsEmpty || !double.IsFinite(rect.Width) || rect.Width < 50 || rect.Height < 60)
            throw new IOException("스크롤 영역의 화면 위치를 읽을 수 없습니다.");

        return Rectangle.FromLTRB((int)Math.Ceiling(rect.Left), (int)Math.Ceiling(rect.Top), (int)Math.Floor(rect.Right), (int)Math.Floor(rect.Bottom));
    }

    /// <summary>
    /// Tests the window itself plus at most the first 250 descendants that report the scroll
    /// pattern, ranked by the rule below; it runs inside Automation because every property read is
    /// a cross-process UIA call.
    /// </summary>
    static Controller Find(nint handle, Point? point)
    {
        var window = AutomationElement.FromHandle(handle);
        var descendants = window.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.IsScrollPatternAvailableProperty, true));
        var candidates = new List<AutomationElement> { window };
        for (var i = 0; i < Math.Min(descendants.Count, 250); i++) candidates.Add(descendants[i]);

        AutomationElement? best = null;
        ScrollPattern? bestPattern = null;
        var bestHits = false;
        double bestArea = 0;
        foreach (var candidate in candidates)
        {
            if (!TryVerticalPattern(candidate, out var pattern)) continue;
            var candidateBounds = candidate.Current.BoundingRectangle;
            if (candidateBounds.IsEmpty || candidateBounds.Width < 50 || candidateBounds.Height < 60) continue;
            // With no point given, hits is always false, so only the largest-area rule applies.
            var hits = point is { } p && candidateBounds.Contains(p);
            var area = candidateBounds.Width * candidateBounds.Height;
            // A region at the actual cursor beats any other region. Among regions
            // at the cursor, pick the smallest scroll container rather than a
            // scrollable parent pane/window that merely contains it; otherwise
            // pick the largest one.
            if (best == null || hits && !bestHits || hits && bestHits && area < bestArea || !hits && !bestHits && area > bestArea)
            {
                best = candidate; bestPattern = pattern; bestArea = area; bestHits = hits;
            }
        }

        if (best == null || bestPattern == null)
            throw new IOException("이 창에서 자동으로 스크롤할 수 있는 영역을 찾지 못했습니다. 스크롤할 본문 안쪽을 클릭하거나 ‘창’ 캡처를 사용해 주세요.");

        var bounds = PixelBounds(best.Current.BoundingRectangle);
        // Exclude a visible vertical or horizontal scroll bar that belongs to
        // this scroll container from the captured area.
        foreach (AutomationElement sibling in best.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ScrollBar)))
        {
            var rect = sibling.Current.BoundingRectangle;
            if (rect.IsEmpty) continue;
            // A child bar that spans over half the height, is under 15% of the width and starts in
            // the right quarter is treated as vertical, and the area is cut at its left edge:
            // bounds at Left 100, 800 wide, with a bar at Left 883 become 783 wide. Horizontal
            // bars trim the bottom the same way, never below 50 by 60.
            if (rect.Height > bounds.Height * .5 && rect.Width < bounds.Width * .15 && rect.Left > bounds.Left + bounds.Width * .75)
                bounds.Width = Math.Max(50, (int)Math.Floor(rect.Left) - bounds.Left);
            else if (rect.Width > bounds.Width * .5 && rect.Height < bounds.Height * .15 && rect.Top > bounds.Top + bounds.Height * .75)
                bounds.Height = Math.Max(60, (int)Math.Floor(rect.Top) - bounds.Top);
        }
        // The trimmed area must lie entirely on the virtual desktop spanning all monitors, or the
        // screen grab would miss rows.
        if (!System.Windows.Forms.SystemInformation.VirtualScreen.Contains(bounds))
            throw new IOException("스크롤할 영역이 화면 밖에 있습니다. 창을 화면 안으로 옮긴 뒤 다시 캡처해 주세요.");

        // OriginalPercent is read before any scrolling so CaptureAsync can scroll back afterwards.
        return new Controller(best, bestPattern, bounds, bestPattern.Current.VerticalScrollPercent);
    }

    public static async Task<ScrollingCaptureResult> CaptureAsync(nint handle, Point? selectionPoint = null, Func<Rectangle, Task<BitmapSource>>? grab = null, Action<int, int>? progress = null, CancellationToken cancellation = default)
    {
        if (!CaptureWindows.IsWindow(handle)) throw new IOException("선택한 창이 닫혔습니다.");
        var controller = await Automation(() => Find(handle, selectionPoint), cancellation);
        var trace = new List<ScrollFrameTrace>();
        var chunks = new List<byte[]>();
        PixelFrame? previous = null;
        var totalHeight = 0;
        var frames = 0;
        // Rows at the top and bottom that do not move between the first two frames, such as sticky
        // bars; they are measured once and reused on every later step.
        int header = 0, footer = 0;
        var restored = false;
        var complete = false;

        try
        {
            // -1 leaves the horizontal position unchanged, and 0 puts the vertical position at the
            // top; the delays give the target time to repaint before the screen is read.
            await Automation(() => { controller.Pattern.SetScrollPercent(-1, 0); return true; }, cancellation);
            await Task.Delay(240, cancellation);
            previous = await CaptureVisible();
            frames = 1;

            var position = await Automation(() => Position(), cancellation);
            const int maxFrames = 100;
            for (var step = 0; step < maxFrames; step++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Stops at the bottom or when one view already shows all content; the 0.05 margin
                // absorbs rounding in the reported values.
                if (position.Percent >= 99.95 || position.ViewSize >= 99.95) { complete = true; break; }

                // Percent covers only the hidden range, so one view equals ViewSize / (100 -
                // ViewSize) * 100 percent, and the step is 55% of that: with ViewSize 20 the step
                // is 13.75, leaving about 45% overlap with the previous view.
                var overlap = Math.Clamp(position.ViewSize * 55 / Math.Max(.01, 100 - position.ViewSize), .2, 100);
                var requested = Math.Min(100, position.Percent + overlap);
                await Automation(() => { controller.Pattern.SetScrollPercent(-1, requested); return true; }, cancellation);
                await Task.Delay(210, cancellation);

                var nextPosition = await Automation(() => Position(), cancellation);
                // If the position does not advance, the same view would be grabbed again and
                // again, so capture stops.
                if (nextPosition.Percent <= position.Percent + .001)
                    throw new IOException("창의 스크롤 위치가 더 이상 바뀌지 않습니다. 캡처를 중단했습니다.");

                var next = await CaptureVisible();
                // The first frame goes in whole except its footer, which is added only once, after
                // the loop.
                if (frames == 1)
                {
                    (header, footer) = previous.FixedEdges(next);
                    Append(previous, 0, previous.Height - footer);
                }

                // UIA reports position as a percent of the entire non-viewable
                // range. Convert the change to an expected pixel distance; the
                // actual offset is then matched against the content.
                var expected = previous.Height * (100 / position.ViewSize - 1) * (nextPosition.Percent - position.Percent) / 100;
                // Example: Height 600, ViewSize 20 and a 13.75 percent change give 600 * 4 * 13.75
                // / 100 = 330 expected pixels, the centre of FindOffset's search.
                var offset = previous.FindOffset(next, header, footer, expected);
                trace.Add(new ScrollFrameTrace(position.Percent, nextPosition.Percent, position.ViewSize, expected, offset, header, footer));
                // The new content is the offset rows just above the footer: Height 600, footer 40
                // and offset 330 append rows 230 to 559.
                Append(next, next.Height - footer - offset, offset);
                previous = next;
                position = nextPosition;
                frames++;
                progress?.Invoke(frames, totalHeight);
            }
            if (!complete)
                throw new IOException("스크롤 내용이 너무 길어 한 번에 캡처할 수 없습니다. 표시 범위를 줄여 다시 시도해 주세요.");
            // With one frame the view was never appended; otherwise the held-back footer comes
            // once, from the last frame.
            if (frames == 1) Append(previous, 0, previous.Height);
            else if (footer > 0) Append(previous, previous.Height - footer, footer);

            var width = previous.Width;
            // checked turns an int overflow into an exception; Append already caps height at
            // 32,000 and width times height at 60 million.
            var pixels = new byte[checked(width * totalHeight * 4)];
            var output = 0;
            foreach (var chunk in chunks)
            {
                Buffer.BlockCopy(chunk, 0, pixels, output, chunk.Length);
                output += chunk.Length;
            }
            // A 96 DPI bitmap with stride width * 4 matches the packed chunks; Freeze lets the
            // caller use it from other threads.
            var bitmap = BitmapSource.Create(width, totalHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
            bitmap.Freeze();
            // CancellationToken.None lets the restore run even after cancellation; a failure only
            // leaves restored false.
            try { restored = await Automation(() => { controller.Pattern.SetScrollPercent(-1, controller.OriginalPercent); return true; }, CancellationToken.None); }
            catch { restored = false; }
            if (restored) await Task.Delay(120);
            return new ScrollingCaptureResult(bitmap, frames, restored, trace);
        }
        finally
        {
            // Reached after an exception or a failed restore, and tries the restore once more.
            if (!restored)
            {
                try { await Automation(() => { controller.Pattern.SetScrollPercent(-1, controller.OriginalPercent); return true; }, CancellationToken.None); await Task.Delay(120); }
                catch { /* preserve the original cancellation/failure */ }
            }
        }

        // Rejects the grab if the window closed, or if the container moved more than 2 px, changed
        // height by more than 40 px or got narrower; the grab always uses the bounds from Find so
        // every frame has the same size.
        async Task<PixelFrame> CaptureVisible()
        {
            cancellation.ThrowIfCancellationRequested();
            if (!CaptureWindows.IsWindow(handle)) throw new IOException("캡처할 창이 닫혔습니다.");
            var bounds = await Automation(() => PixelBounds(controller.Element.Current.BoundingRectangle), cancellation);
            if (Math.Abs(bounds.Left - controller.Bounds.Left) > 2 || Math.Abs(bounds.Top - controller.Bounds.Top) > 2 ||
                Math.Abs(bounds.Height - controller.Bounds.Height) > 40 || bounds.Width < controller.Bounds.Width)
                throw new IOException("스크롤 캡처 중 창의 위치나 크기가 바뀌었습니다. 창을 고정한 뒤 다시 시도해 주세요.");
            var image = grab is null ? CaptureService.ScreenImage(controller.Bounds) : await grab(controller.Bounds);
            return new PixelFrame(image);
        }

        Position Position() => new(controller.Pattern.Current.VerticalScrollPercent, controller.Pattern.Current.VerticalViewSize, controller.Bounds);

        // A count of zero or less adds nothing, so a zero footer is skipped.
        void Append(PixelFrame frame, int start, int count)
        {
            if (count <= 0) return;
            if (totalHeight + count > 32000 || (long)frame.Width * (totalHeight + count) > 60_000_000L)
                throw new IOException("캡처 이미지가 최대 크기(높이 32,000px)에 도달했습니다. 범위를 줄여 다시 시도해 주세요.");
            chunks.Add(frame.Rows(start, count));
            totalHeight += count;
        }
    }

    /// <summary>
    /// Accepts only on-screen elements that scroll vertically with a positive view size; an element
    /// that vanishes mid-check counts as having no pattern.
    /// </summary>
    internal static bool TryVerticalPattern(AutomationElement e, out ScrollPattern? pattern)
    {
        pattern = null;
        try
        {
            if (e.Current.IsOffscreen || !e.TryGetCurrentPattern(ScrollPattern.Pattern, out var value) || value is not ScrollPattern p) return false;
            if (!p.Current.VerticallyScrollable || p.Current.VerticalViewSize <= 0) return false;
            pattern = p;
            return true;
        }
        catch (ElementNotAvailableException) { return false; }
    }

    sealed record Controller(AutomationElement Element, ScrollPattern Pattern, Rectangle Bounds, double OriginalPercent);
    sealed record Position(double Percent, double ViewSize, Rectangle Bounds);

    /// <summary>
    /// One grab converted to packed Bgra32, four bytes per pixel and Width * 4 bytes per row.
    /// </summary>
    internal sealed class PixelFrame
    {
        public int Width { get; }
        public int Height { get; }
        public byte[] Pixels { get; }
        public PixelFrame(BitmapSource image)
        {
            var converted = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            Width = image.PixelWidth;
            Height = image.PixelHeight;
            Pixels = new byte[checked(Width * Height * 4)];
            converted.CopyPixels(Pixels, Width * 4, 0);
        }

        public byte[] Rows(int start, int count)
        {
            if (start < 0 || count < 0 || start + count > Height) throw new IOException("캡처 이미지 경계가 올바르지 않습니다.");
            var rows = new byte[checked(Width * count * 4)];
            Buffer.BlockCopy(Pixels, start * Width * 4, rows, 0, rows.Length);
            return rows;
        }

        /// <summary>
        /// Mean absolute difference per colour channel, ignoring alpha, between row a here and row
        /// b of next. About 96 columns are sampled, skipping 5% (at least 2 px) at each side: width
        /// 960 skips 48 px per side and samples every 10th column. With no samples it returns 255,
        /// the worst score.
        /// </summary>
        double RowDifference(PixelFrame next, int a, int b)
        {
            long total = 0;
            var samples = 0;
            // Exclude the left and right edges, where a scrollbar may move.
            for (var x = Math.Max(2, Width / 20); x < Width - Math.Max(2, Width / 20); x += Math.Max(1, Width / 96))
            {
                var ai = (a * Width + x) * 4;
                var bi = (b * Width + x) * 4;
                total += Math.Abs(Pixels[ai] - next.Pixels[bi]) + Math.Abs(Pixels[ai + 1] - next.Pixels[bi + 1]) + Math.Abs(Pixels[ai + 2] - next.Pixels[bi + 2]);
                samples += 3;
            }
            return samples == 0 ? 255 : (double)total / samples;
        }

        /// <summary>
        /// Rows whose mean difference stays under 0.7 between two different scroll positions are
        /// fixed on screen; each edge is capped at a fifth of the height.
        /// </summary>
        public (int Header, int Footer) FixedEdges(PixelFrame next)
        {
            if (Width != next.Width || Height != next.Height) throw new IOException("스크롤 중 캡처 영역 크기가 변경되었습니다.");
            var header = 0;
            var maximum = Height / 5;
            while (header < maximum && RowDifference(next, header, header) < .7) header++;
            var footer = 0;
            while (footer < maximum && RowDifference(next, Height - footer - 1, Height - footer - 1) < .7) footer++;
            return (header, footer);
        }

        /// <summary>
        /// For each candidate offset, compares rows shifted by offset here with unshifted rows in
        /// next, using about 36 sampled rows and skipping 3 rows at each end of the overlap.
        /// </summary>
        public int FindOffset(PixelFrame next, int header, int footer, double expected)
        {
            if (Width != next.Width || Height != next.Height) throw new IOException("스크롤 중 캡처 영역 크기가 변경되었습니다.");
            var previousHeight = Height - header - footer;
            var best = -1;
            var bestScore = double.MaxValue;
            var bestError = 255d;
            // Generous, content-anchored search including smooth scrolling.
            var tolerance = Math.Max(6, (int)(previousHeight * .08));
            // The range starts at 1 and keeps at least 14 overlapping rows: a 520-row scrolling
            // area with expected 330 gives tolerance 41 and offsets 289 to 371.
            var minimum = Math.Clamp((int)Math.Round(expected) - tolerance, 1, previousHeight - 14);
            var maximum = Math.Clamp((int)Math.Round(expected) + tolerance, minimum, previousHeight - 14);
            for (var offset = minimum; offset <= maximum; offset++)
            {
                var overlap = previousHeight - offset;
                double error = 0; int samples = 0;
                for (var y = 3; y < overlap - 3; y += Math.Max(1, overlap / 36))
                {
                    error += RowDifference(next, header + offset + y, header + y);
                    samples++;
                }
                var average = samples > 0 ? error / samples : 255;
                // Prefer the expected percent-based distance, but never over a
                // poor content match. This supports tiny smooth-scroll settles.
                var score = average + Math.Abs(offset - expected) / Math.Max(1, previousHeight) * .5;
                // The distance penalty is small next to pixel errors, so it mostly settles near
                // ties.
                if (score < bestScore) { best = offset; bestScore = score; bestError = average; }
            }
            // A best average error above 6 means no offset lined up, so the step fails instead of
            // stitching a misaligned seam.
            if (best <= 0 || bestError > 6) throw new IOException("스크롤 이미지의 겹치는 부분을 정확히 맞출 수 없습니다. 움직이는 화면을 멈추고 다시 시도해 주세요.");
            return best;
        }
    }
}
