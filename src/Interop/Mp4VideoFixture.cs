/*
 * Builds a small MP4 for the video preview self-test from one still frame: the frame is held for
 * the given number of seconds at its own pixel size, encoded through Windows media composition,
 * and returned as the file's bytes. Nothing is read from the user's files.
 */
using System.Windows.Media.Imaging;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace AIExplorer.Interop;

public static class Mp4VideoFixture
{
    public static byte[] Create(BitmapSource frame, int seconds)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using var png = new MemoryStream();
        encoder.Save(png);
        var image = png.ToArray();
        int width = frame.PixelWidth, height = frame.PixelHeight;
        // The composition runs on a pool thread, so the caller's dispatcher thread is only blocked,
        // never needed.
        return Task.Run(async () =>
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AIExplorerVideoFixture-" + Guid.NewGuid().ToString("N")));
            try
            {
                var store = await StorageFolder.GetFolderFromPathAsync(folder.FullName);
                var still = await store.CreateFileAsync("frame.png");
                await FileIO.WriteBytesAsync(still, image);
                var composition = new MediaComposition();
                composition.Clips.Add(await MediaClip.CreateFromImageFileAsync(still, TimeSpan.FromSeconds(seconds)));
                var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Qvga);
                profile.Video.Width = (uint)width;
                profile.Video.Height = (uint)height;
                var video = await store.CreateFileAsync("fixture.mp4");
                var result = await composition.RenderToFileAsync(video, MediaTrimmingPreference.Precise, profile);
                if (result != TranscodeFailureReason.None) throw new InvalidOperationException("검증용 MP4 생성 실패: " + result);
                return await File.ReadAllBytesAsync(video.Path);
            }
            finally { folder.Delete(true); }
        }).GetAwaiter().GetResult();
    }
}
