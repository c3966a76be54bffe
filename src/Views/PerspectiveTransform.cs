/*
 * Projective (four-corner) transforms of a bitmap. Corners are pixel positions in the order
 * top-left, top-right, bottom-right, bottom-left, with RectangleCorners giving the image's own
 * corners at pixel centres 0 and size − 1. Rectify straightens the chosen quad into an upright
 * rectangle as large as its longer opposite edges; Warp keeps the source frame and moves the image's
 * corners onto the quad, leaving the outside transparent. Both solve the 8×8 system of a homography
 * from output pixels back to source positions and sample the source's Bgra32 pixels bilinearly.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIExplorer.Views;

public static class PerspectiveTransform
{
    public static Point[] RectangleCorners(double width, double height) =>
        [new(0, 0), new(width - 1, 0), new(width - 1, height - 1), new(0, height - 1)];

    /// <summary>
    /// Accepts four finite corners inside the image that turn the same way at every corner (a
    /// simple convex quad) with each side at least 2 pixels long.
    /// </summary>
    public static bool IsConvexQuad(IReadOnlyList<Point> corners, int width, int height, out string? error)
    {
        error = null;
        if (corners.Count != 4 || corners.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
            error = "네 모서리를 모두 지정해 주세요.";
        else if (corners.Any(p => p.X < -.001 || p.Y < -.001 || p.X > width - 1 + .001 || p.Y > height - 1 + .001))
            error = "모서리가 이미지 밖에 있습니다. 이미지 안쪽으로 옮겨 주세요.";
        else
        {
            int sign = 0;
            for (var i = 0; i < 4 && error is null; i++)
            {
                Vector a = corners[(i + 1) % 4] - corners[i], b = corners[(i + 2) % 4] - corners[(i + 1) % 4];
                var turn = Math.Sign(Vector.CrossProduct(a, b));
                if (turn == 0 || sign != 0 && turn != sign)
                    error = "네 모서리가 교차하거나 한 줄에 놓였습니다. 1→2→3→4 순서로 볼록한 사각형이 되게 맞춰 주세요.";
                sign = turn;
                if (error is null && a.Length < 2) error = "선택한 영역이 너무 작습니다. 모서리 사이를 더 넓혀 주세요.";
            }
        }
        return error is null;
    }

    /// <summary>
    /// Scales down so the longer side is at most maxSide; a smaller image is returned as it is.
    /// </summary>
    public static BitmapSource PreviewSource(BitmapSource source, int maxSide)
    {
        var scale = (double)maxSide / Math.Max(source.PixelWidth, source.PixelHeight);
        if (scale >= 1) return source;
        var scaled = new CachedBitmap(new TransformedBitmap(source, new ScaleTransform(scale, scale)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        scaled.Freeze();
        return scaled;
    }

    /// <summary>
    /// The output is max(top, bottom) + 1 by max(left, right) + 1 pixels, scaled down to maxSide
    /// when it is positive; the image's own corners reproduce it pixel for pixel.
    /// </summary>
    public static BitmapSource Rectify(BitmapSource source, IReadOnlyList<Point> corners, CancellationToken ct = default, int maxSide = 0)
    {
        Validate(source, corners);
        double width = Math.Max((corners[1] - corners[0]).Length, (corners[2] - corners[3]).Length) + 1;
        double height = Math.Max((corners[3] - corners[0]).Length, (corners[2] - corners[1]).Length) + 1;
        var scale = maxSide > 0 ? Math.Min(1, maxSide / Math.Max(width, height)) : 1;
        int w = Math.Max(2, (int)Math.Round(width * scale)), h = Math.Max(2, (int)Math.Round(height * scale));
        return Render(source, w, h, Homography(RectangleCorners(w, h), corners), false, ct);
    }

    /// <summary>
    /// The output has the source's frame (scaled down to maxSide when it is positive); pixels that
    /// fall outside the moved image stay fully transparent.
    /// </summary>
    public static BitmapSource Warp(BitmapSource source, IReadOnlyList<Point> corners, CancellationToken ct = default, int maxSide = 0)
    {
        Validate(source, corners);
        int sw = source.PixelWidth, sh = source.PixelHeight;
        var scale = maxSide > 0 ? Math.Min(1, (double)maxSide / Math.Max(sw, sh)) : 1;
        int width = Math.Max(2, (int)Math.Round(sw * scale)), height = Math.Max(2, (int)Math.Round(sh * scale));
        var target = corners.Select(p => new Point(p.X * (width - 1) / (sw - 1), p.Y * (height - 1) / (sh - 1))).ToArray();
        var h = Homography(target, RectangleCorners(sw, sh));
        // A homography is defined up to scale; the sign is set so the denominator is positive
        // inside the quad, and pixels beyond its vanishing line are dropped with the outside.
        if (h[6] * target[0].X + h[7] * target[0].Y + h[8] < 0) for (var i = 0; i < 9; i++) h[i] = -h[i];
        return Render(source, width, height, h, true, ct);
    }

    static void Validate(BitmapSource source, IReadOnlyList<Point> corners)
    {
        if (!IsConvexQuad(corners, source.PixelWidth, source.PixelHeight, out var error)) throw new ArgumentException(error);
    }

    /// <summary>
    /// Solves for h0..h7 in x' = (h0·x + h1·y + h2) / (h6·x + h7·y + 1) and
    /// y' = (h3·x + h4·y + h5) / (h6·x + h7·y + 1), mapping each from point onto its to point, by
    /// Gaussian elimination with partial pivoting.
    /// </summary>
    static double[] Homography(IReadOnlyList<Point> from, IReadOnlyList<Point> to)
    {
        var m = new double[8, 9];
        for (var i = 0; i < 4; i++)
        {
            double x = from[i].X, y = from[i].Y, u = to[i].X, v = to[i].Y;
            double[] first = [x, y, 1, 0, 0, 0, -x * u, -y * u, u], second = [0, 0, 0, x, y, 1, -x * v, -y * v, v];
            for (var c = 0; c < 9; c++) { m[2 * i, c] = first[c]; m[2 * i + 1, c] = second[c]; }
        }
        for (var col = 0; col < 8; col++)
        {
            var pivot = col;
            for (var r = col + 1; r < 8; r++) if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
            if (Math.Abs(m[pivot, col]) < 1e-12) throw new ArgumentException("네 모서리로 원근 변환을 계산할 수 없습니다.");
            for (var c = 0; c < 9; c++) (m[col, c], m[pivot, c]) = (m[pivot, c], m[col, c]);
            for (var r = 0; r < 8; r++)
            {
                if (r == col) continue;
                var factor = m[r, col] / m[col, col];
                for (var c = col; c < 9; c++) m[r, c] -= factor * m[col, c];
            }
        }
        var h = new double[9];
        for (var r = 0; r < 8; r++) h[r] = m[r, 8] / m[r, r];
        h[8] = 1;
        return h;
    }

    /// <summary>
    /// Maps every output pixel through h into the source and blends the four neighbouring pixels.
    /// With clip set, positions more than half a pixel outside the source stay transparent.
    /// </summary>
    static BitmapSource Render(BitmapSource source, int width, int height, double[] h, bool clip, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if ((long)width * height > 60_000_000) throw new IOException("보정 결과 이미지가 너무 큽니다.");
        int sw = source.PixelWidth, sh = source.PixelHeight;
        var pixels = new byte[checked(sw * sh * 4)];
        (source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0)).CopyPixels(pixels, sw * 4, 0);
        var output = new byte[checked(width * height * 4)];
        for (var y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                var d = h[6] * x + h[7] * y + h[8];
                double sx = (h[0] * x + h[1] * y + h[2]) / d, sy = (h[3] * x + h[4] * y + h[5]) / d;
                if (clip && (d <= 0 || sx < -.5 || sy < -.5 || sx > sw - .5 || sy > sh - .5)) continue;
                sx = Math.Clamp(sx, 0, sw - 1); sy = Math.Clamp(sy, 0, sh - 1);
                int x0 = (int)sx, y0 = (int)sy, x1 = Math.Min(x0 + 1, sw - 1), y1 = Math.Min(y0 + 1, sh - 1);
                double fx = sx - x0, fy = sy - y0;
                int p00 = (y0 * sw + x0) * 4, p10 = (y0 * sw + x1) * 4, p01 = (y1 * sw + x0) * 4, p11 = (y1 * sw + x1) * 4;
                var o = (y * width + x) * 4;
                for (var c = 0; c < 4; c++)
                {
                    var top = pixels[p00 + c] + (pixels[p10 + c] - pixels[p00 + c]) * fx;
                    var bottom = pixels[p01 + c] + (pixels[p11 + c] - pixels[p01 + c]) * fx;
                    output[o + c] = (byte)Math.Round(top + (bottom - top) * fy);
                }
            }
        }
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, output, width * 4);
        result.Freeze();
        return result;
    }
}
