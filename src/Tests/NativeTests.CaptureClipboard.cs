/*
 * Builds a two-second silent MP4 from a solid-colour clip and a generated WAV track, and runs
 * clipboard checks for screen capture. The capture checks cover a preview window closed with
 * Escape, a result card that is never previewed, and a saved edit. Whatever single format the
 * clipboard held beforehand is captured first and restored in the finally block, before results
 * are reported under "capture-clipboard".
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using AIExplorer.Services;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    static async Task<string> MakeTestMp4Async(string directory)
    {
        // WinRT storage needs an absolute path, so a relative directory is resolved first.
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(directory));
        var video = await folder.CreateFileAsync("native-silent-2s.mp4", CreationCollisionOption.ReplaceExisting);
        var composition = new MediaComposition();
        // The clip is a single colour held for two seconds, so the video has no real frames to
        // decode.
        composition.Clips.Add(MediaClip.CreateFromColor(Windows.UI.Color.FromArgb(255, 58, 148, 122), TimeSpan.FromSeconds(2)));

        var wavFile = await folder.CreateFileAsync("native-silence-2s.wav", CreationCollisionOption.ReplaceExisting);
        // The header is written by hand as PCM at 44100 Hz, mono and 16-bit, so the byte rate is
        // 88200 and the block align is 2. Two seconds of data is therefore 176400 bytes, and the
        // RIFF size is that plus 36 header bytes.
        using (var wav = new BinaryWriter(File.Create(wavFile.Path)))
        {
            wav.Write(Encoding.ASCII.GetBytes("RIFF"));
            wav.Write(36 + 176400);
            wav.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            wav.Write(16);
            wav.Write((short)1);
            wav.Write((short)1);
            wav.Write(44100);
            wav.Write(44100 * 2);
            wav.Write((short)2);
            wav.Write((short)16);
            wav.Write(Encoding.ASCII.GetBytes("data"));
            wav.Write(176400);
            // A zeroed byte array gives silent samples.
            wav.Write(new byte[176400]);
        }
        composition.BackgroundAudioTracks.Add(await BackgroundAudioTrack.CreateFromFileAsync(wavFile));

        // The QVGA preset is overridden to a tiny 160x96 frame at 10 fps to keep rendering fast.
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Qvga);
        profile.Video.Width = 160;
        profile.Video.Height = 96;
        profile.Video.FrameRate.Numerator = 10;
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.Bitrate = 192_000;
        // Precise trimming makes the output match the composition's two seconds.
        var render = await composition.RenderToFileAsync(video, MediaTrimmingPreference.Precise, profile);
        if (render != TranscodeFailureReason.None) throw new InvalidOperationException("검증용 MP4 생성 실패: " + render);
        return video.Path;
    }

    public static async Task RunClipboardAsync(MainWindow w, AppServices s)
    {
        results.Clear();
        await w.WhenReady;
        var root = Work(s);

        object? originalImage = null;
        string? originalText = null;
        System.Collections.Specialized.StringCollection? originalFiles = null;
        var originalClipboardIsEmpty = false;
        try
        {
            // Only the first matching format is kept, in the order image, file list, text. The
            // image is frozen so it stays unchanged until it is restored.
            if (Clipboard.ContainsImage()) { originalImage = Clipboard.GetImage(); (originalImage as System.Windows.Freezable)?.Freeze(); }
            else if (Clipboard.ContainsFileDropList()) originalFiles = Clipboard.GetFileDropList();
            else if (Clipboard.ContainsText()) originalText = Clipboard.GetText();
            else originalClipboardIsEmpty = (Clipboard.GetDataObject()?.GetFormats().Length ?? 0) == 0;
        }
        catch (ExternalException) { /* ignore unreadable clipboard content */ }
        try
        {
        await Check("캡처 이미지가 미리보기 전에 복사되고 취소 후에도 유지", async () =>
        {
            var tool = new ToolWindow(new ToolRequest("image", ScreenCapture.CaptureRegion(new Point(0, 0)), new Slide("")));
            tool.Show(); await w.WhenReady;
            if (tool.ImageView.Source is not BitmapSource source || Clipboard.ContainsImage() == false) throw new InvalidOperationException("미리보기 전 캡처 복사 없음");
            // The Escape handler is private and static, so it is reached through reflection.
            var shortcut = (MethodInfo?)typeof(ToolWindow).GetMethod("EscapeShortcutHandled", BindingFlags.Static | BindingFlags.NonPublic) ?? throw new MissingMethodException("EscapeShortcutHandled");
            // A synthetic Escape key event with an input-method state string must return true,
            // meaning the key was consumed.
            var escapeHandled = shortcut.Invoke(null, ["한글 입력기 켜짐", new KeyEventArgs(InputManager.Current.PrimaryKeyboardDevice, new HwndSource(new HwndSourceParameters()), (int)Key.Escape, Key.Escape)]) as bool?;
            if (escapeHandled != true) throw new InvalidOperationException("한글 입력기의 한자 변환 ESC가 편집창을 닫음");
            if (!tool.IsVisible || Clipboard.ContainsImage() == false) throw new InvalidOperationException("클립보드 캡처는 ESC로 닫히거나 취소되지 않아야 함");
        });

        await Check("미리보기 없는 캡처도 즉시 클립보드 복사 후 저장", async () =>
        {
            var staleTextSeen = false;
            // Records whether text was on the clipboard whenever opening a capture fails. A
            // capture image should have replaced any earlier text.
            s.Capture.OpenFailed += (_, _) => staleTextSeen |= System.Windows.Clipboard.ContainsText();
            var child = MainWindow.CaptureResultCard(new Slide(""), new ToolRequest("image", ScreenCapture.CaptureRegion(new Point(0, 0)), new Slide("")));
            w.Host.Children.Insert(0, child); w.Refresh();
            // Refresh is expected to remove a card inserted ahead of its preview.
            if (w.Host.Children.Contains(child)) throw new InvalidOperationException("미리보기 전 캡처가 화면에 표시됨");
            if (Clipboard.ContainsImage() == false) throw new InvalidOperationException("미리보기 없는 캡처 이미지 복사 없음");
            await s.Capture.SaveScreenshotAsync("ignored", "ignored");
            if (staleTextSeen || Clipboard.ContainsText()) throw new InvalidOperationException("캡처 저장이 실패해도 이전 클립보드 텍스트를 읽으면 안 됨");
        });

        await Check("편집 결과 저장 시 클립보드를 최신 이미지로 갱신", async () =>
        {
            var tool = new ToolWindow(new ToolRequest("image", ScreenCapture.CaptureRegion(new Point(0, 0)), new Slide("")));
            tool.Show(); await w.WhenReady;
            // Text is put on the clipboard first, so an image found after Save proves the save
            // replaced it.
            Clipboard.SetText(root);
            ApplicationCommands.Save.Execute(null, tool);
            await w.WhenReady;
            if (Clipboard.ContainsImage() == false) throw new InvalidOperationException("편집 결과 저장 후 클립보드 이미지 갱신 없음");
            tool.Close();
        });
        }
        finally
        {
            try
            {
                // Restores the same single format that was saved, in the same order of priority.
                if (originalImage is not null) Clipboard.SetImage((BitmapSource)originalImage);
                else if (originalFiles is not null) Clipboard.SetFileDropList(originalFiles);
                else if (originalText is not null) Clipboard.SetText(originalText);
                else if (originalClipboardIsEmpty) Clipboard.Clear();
            }
            catch (ExternalException) { /* ignore unreadable clipboard content */ }
            // Reporting runs even if a check throws, and only after the clipboard has been
            // restored.
            Report(s, "capture-clipboard");
        }
    }
}
