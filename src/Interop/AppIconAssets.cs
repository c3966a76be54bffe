/*
 * Packages the program icon: draws a source image at each size Windows asks an app icon for,
 * centred and fitted into a square with high-quality scaling, and writes the PNG frames into one
 * .ico file (run as --package-app-icon <image> <icon>).
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIExplorer.Interop;

public static class AppIconAssets
{
    private static readonly int[] Sizes = [16, 20, 24, 32, 40, 48, 64, 96, 128, 256];

    public static void Package(string source, string output)
    {
        var image = BitmapFrame.Create(new Uri(Path.GetFullPath(source)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        var frames = Sizes.Select(size => Png(image, size)).ToArray();
        output = Path.GetFullPath(output);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        using var writer = new BinaryWriter(File.Create(output));
        // Header: reserved, type 1 (icon) and the frame count; then one 16-byte entry per frame,
        // where a width or height of 0 means 256.
        writer.Write((short)0); writer.Write((short)1); writer.Write((short)frames.Length);
        var offset = 6 + 16 * frames.Length;
        for (var i = 0; i < frames.Length; i++)
        {
            writer.Write((byte)(Sizes[i] % 256)); writer.Write((byte)(Sizes[i] % 256));
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)32);
            writer.Write(frames[i].Length); writer.Write(offset);
            offset += frames[i].Length;
        }
        foreach (var frame in frames) writer.Write(frame);
    }

    private static byte[] Png(BitmapSource image, int size)
    {
        var scale = Math.Min(size / (double)image.PixelWidth, size / (double)image.PixelHeight);
        double width = image.PixelWidth * scale, height = image.PixelHeight * scale;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
            context.DrawImage(image, new Rect((size - width) / 2, (size - height) / 2, width, height));
        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
