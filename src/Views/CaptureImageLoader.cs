/*
 * Lets the user pick an image file and loads it on a thread-pool thread as a frozen bitmap. Before
 * loading, the extension, file size and pixel dimensions are checked. It also suggests a file name
 * and format for saving the edited copy. Unsupported or corrupt images surface as
 * InvalidDataException carrying a message for the user.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AIExplorer.Views;

public static class CaptureImageLoader
{
    /// <summary>
    /// Accepted extensions, compared case-insensitively; the dialog filter lists the same set.
    /// </summary>
    static readonly string[] formats = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".ico", ".heic", ".avif"];

    public static string? PickFile(Window? owner)
    {
        var dialog = new OpenFileDialog {
            Title = "편집할 이미지 불러오기",
            Filter = "이미지 파일|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.ico;*.heic;*.avif",
            CheckFileExists = true, Multiselect = false
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Freezing lets the bitmap built on a pool thread be used from the UI thread.
    /// </summary>
    public static Task<BitmapSource> LoadAsync(string path) => Task.Run<BitmapSource>(() => {
        if (!formats.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("지원하는 이미지 파일을 선택해 주세요.");
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (file.Length > 512L * 1024 * 1024) throw new IOException("이미지 파일이 너무 큽니다. 512MB 이하 파일을 선택해 주세요.");
        try
        {
            // Only the first frame's header is read, without caching, so oversized dimensions are
            // rejected before the full pixel load.
            var frame = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None).Frames[0];
            ValidateDimensions(frame.PixelWidth, frame.PixelHeight);
            // Rewinds the stream, which the decoder has already read.
            file.Position = 0;
            // OnLoad reads all pixels during EndInit, so the stream can close when the method
            // returns.
            var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = file; image.EndInit();
            ValidateDimensions(image.PixelWidth, image.PixelHeight);
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException)
        { throw new InvalidDataException("지원하지 않거나 손상된 이미지입니다. PNG·JPG·BMP 등으로 변환한 뒤 다시 열어 주세요.", exception); }
    });

    internal static void ValidateDimensions(int width, int height)
    {
        // The pixel product is checked separately: 10000x7000 is 70 million and is rejected
        // although both sides are under 32,000.
        if (width < 1 || height < 1 || width > 32000 || height > 32000 || (long)width * height > 60_000_000)
            throw new IOException("편집 가능한 이미지는 한 변 32,000px·6천만 픽셀 이하입니다.");
    }
    /// <summary>
    /// The base name is cut to 230 characters before the suffix is appended.
    /// </summary>
    public static string SuggestedName(string path) { var n = Path.GetFileNameWithoutExtension(path); return (n.Length > 230 ? n[..230] : n) + "_편집"; }
    /// <summary>
    /// JPEG sources keep jpg; every other source gets png.
    /// </summary>
    public static string SuggestedFormat(string path) => Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" ? "jpg" : "png";
}
