/*
 * Filters path lists down to absolute paths with known raster extensions, and decodes such files
 * into frozen bitmaps whose longer side is capped. Load reads only the header first to learn the
 * pixel size, rewinds the same stream, then decodes once at the scaled size.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace AIExplorer.Services;

/// <summary>Loads local raster images at a bounded decode size for repeated thumbnail rendering.</summary>
public static class TodoImages
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".avif" };
    public static bool IsImage(string path) => Extensions.Contains(Path.GetExtension(path));
    /// <summary>
    /// Blank, relative and non-image paths are dropped, and paths differing only in letter case
    /// collapse to their first occurrence.
    /// </summary>
    public static List<string> Normalize(IEnumerable<string> paths) => paths.Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathFullyQualified(p) && IsImage(p)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    public static BitmapSource Load(string path, int maxSide = 2400)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("이미지 파일을 찾을 수 없습니다.", path);
        // The sharing flags let other programs keep writing, renaming or deleting the file while
        // it is read.
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var metadata = BitmapDecoder.Create(input, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        int width = metadata.PixelWidth, height = metadata.PixelHeight;
        if (width <= 0 || height <= 0) throw new IOException("이미지 크기를 확인할 수 없습니다.");
        // Images are only ever shrunk: 4800×3000 with maxSide 2400 gives scale 0.5 and a 2400×1500
        // decode, while 800×600 keeps scale 1.
        double scale = Math.Min(1, maxSide / (double)Math.Max(width, height));
        input.Position = 0;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad finishes decoding inside EndInit, so the stream can close when the method
        // returns; Freeze lets the bitmap be used from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = Math.Max(1, (int)Math.Round(width * scale));
        bitmap.DecodePixelHeight = Math.Max(1, (int)Math.Round(height * scale));
        bitmap.StreamSource = input;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
