/*
 * Runs the capture flow: hides the app's visible windows, grabs pixels for the chosen mode, copies
 * the image to the clipboard and then saves it or opens a preview. CaptureAsync plugs
 * CaptureImageAsync and FinishCaptureAsync into CaptureWithModeSelectionAsync. That method
 * alternates between capturing and a setup dialog until it gets an image, a file to edit, a cancel
 * or the owner closing. Each capture runs inside CaptureWithHiddenExplorerAsync, whose
 * CaptureVisibility hides the windows and shows them again on dispose. The owner's Closed event
 * becomes a cancellation at both levels, so no dialog or save follows a closed owner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Services;
using DrawingBitmap = System.Drawing.Bitmap;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using WinForms = System.Windows.Forms;

namespace AIExplorer.Views;

public static class CaptureService
{
    [DllImport("user32.dll")] static extern bool PrintWindow(nint window, nint dc, uint flags);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint handle);

    /// <summary>
    /// Rejects empty areas and areas over 60 million pixels before allocating a 32-bit bitmap,
    /// which would take about 240 MB at the cap. CopyFromScreen maps the bounds origin to 0,0, so
    /// negative virtual-screen origins work.
    /// </summary>
    public static BitmapSource ScreenImage(Rectangle bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0 || (long)bounds.Width * bounds.Height > 60_000_000)
            throw new System.IO.IOException("한 번에 캡처할 화면 크기가 너무 큽니다.");
        using var area = new DrawingBitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(area))
            g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, CopyPixelOperation.SourceCopy);
        return Convert(area);
    }

    /// <summary>
    /// The size comes from CaptureWindows.Bounds with the same pixel cap, and the window paints
    /// itself into the bitmap's device context. A false return becomes an IOException, and
    /// ReleaseHdc runs in finally so the Graphics is disposed cleanly even then.
    /// </summary>
    public static BitmapSource WindowImage(nint handle)
    {
        var bounds = CaptureWindows.Bounds(handle);
        if ((long)bounds.Width * bounds.Height > 60_000_000)
            throw new System.IO.IOException("캡처할 창이 너무 큽니다.");
        using var area = new DrawingBitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(area))
        {
            var dc = g.GetHdc();
            try
            {
                if (!PrintWindow(handle, dc, 2))
                    throw new System.IO.IOException("이 창은 직접 캡처할 수 없습니다. 전체 화면 캡처를 사용해 주세요.");
            }
            finally { g.ReleaseHdc(dc); }
        }
        return Convert(area);
    }

    /// <summary>
    /// GetHbitmap creates a GDI bitmap that the caller owns. DeleteObject in finally frees it
    /// whether or not the WPF conversion throws, and the frozen result can be used from any thread.
    /// </summary>
    public static BitmapSource Convert(DrawingBitmap bitmap)
    {
        var handle = bitmap.GetHbitmap();
        try
        {
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                handle, nint.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally { DeleteObject(handle); }
    }

    /// <summary>
    /// Renders at 96 DPI, so width and height are both pixels and DIPs; Pbgra32 is the pixel format
    /// RenderTargetBitmap accepts.
    /// </summary>
    public static BitmapSource Snapshot(System.Windows.Media.Visual visual, int width, int height)
    {
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    public static string Save(BitmapSource bitmap, string folder, string name, string format, bool clipboard = true)
    {
        if (bitmap.PixelWidth < 1 || bitmap.PixelHeight < 1) throw new System.IO.IOException("캡처 이미지가 비어 있습니다.");
        System.IO.Directory.CreateDirectory(folder);
        // Only a .png, .jpg or .jpeg extension is stripped, in any case. The extension always
        // comes from format: "jpg" gives .jpg and anything else .png. Examples: "shot.JPEG" with
        // "png" becomes "shot.png", and "a.txt" becomes "a.txt.png".
        var extension = System.IO.Path.GetExtension(name).ToLowerInvariant();
        var baseName = extension is ".png" or ".jpg" or ".jpeg"
            ? System.IO.Path.GetFileNameWithoutExtension(name) : name;
        FileService.ValidateName(baseName);
        var file = FileService.Unique(System.IO.Path.Combine(folder, baseName + (format == "jpg" ? ".jpg" : ".png")));
        BitmapEncoder encoder = format == "jpg"
            ? new JpegBitmapEncoder { QualityLevel = 92 } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // CreateNew makes the open fail rather than overwrite if a file appears at the chosen path
        // after FileService.Unique picks it.
        using (var stream = new System.IO.FileStream(file, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            encoder.Save(stream);
        // The clipboard is set only after the file is written; FinishCaptureAsync passes false
        // because it has already copied the image.
        if (clipboard) System.Windows.Clipboard.SetImage(bitmap);
        return file;
    }

    public static Task<string?> CaptureAsync(Window owner, string folder, string format, CaptureMode mode = CaptureMode.Region)
    {
        return CaptureWithModeSelectionAsync(owner, folder, mode,
            (window, options, token) => CaptureImageAsync(window, options, token),
            async (image, options) => await FinishCaptureAsync(owner, image, folder, "스크린샷_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss"), format, options.Preview, null, options));
    }

    internal static async Task<string?> CaptureWithModeSelectionAsync(Window owner, string folder, CaptureMode mode,
        Func<Window, CaptureOptions, CancellationToken, Task<BitmapSource?>> capture,
        Func<BitmapSource, CaptureOptions, Task<string>> finish)
    {
        // The owner closing cancels this source. The handler is detached in finally, before the
        // using disposes the source, so a late Closed event never touches a disposed source.
        using var close = new CancellationTokenSource();
        EventHandler closed = (_, _) => close.Cancel();
        owner.Closed += closed;
        try
        {
            var options = new CaptureOptions(mode, true, 0);
            while (!close.IsCancellationRequested)
            {
                var image = await CaptureWithHiddenExplorerAsync(owner, options, close.Token, capture);
                // Checked after every await, since the owner may have closed while a capture or
                // dialog ran.
                if (close.IsCancellationRequested) return null;
                if (image is not null) return await finish(image, options);
                // A null image means the capture was abandoned, so the setup dialog decides: an
                // image path opens the editor, new options retry the loop, and no result ends it
                // with null.
                var setup = new CaptureSetupWindow(owner, folder, options);
                setup.ShowDialog();
                if (close.IsCancellationRequested) return null;
                if (setup.ImagePath is { } imagePath)
                    return await EditExistingImageAsync(owner, imagePath);
                if (setup.Result is not { } updated) return null;
                options = updated;
            }
            return null;
        }
        finally
        {
            owner.Closed -= closed;
        }
    }

    /// <summary>
    /// Windows stay hidden until the returned object is disposed.
    /// </summary>
    internal static IDisposable HideExplorerWindows()
    {
        return new CaptureVisibility();
    }

    /// <summary>
    /// Records the application's visible, non-minimized windows and hides them in reverse order. If
    /// a Hide throws, the windows already hidden are shown again before the exception is rethrown.
    /// Without a current Application it does nothing. Dispose runs once; it shows only listed
    /// windows that are still hidden, with ShowActivated briefly false so none takes focus, and
    /// restores the flag even if Show throws.
    /// </summary>
    sealed class CaptureVisibility : IDisposable
    {
        readonly List<Window> shown = new();
        bool restored;

        public CaptureVisibility()
        {
            if (System.Windows.Application.Current is null) return;
            foreach (Window window in System.Windows.Application.Current.Windows)
                if (window.IsVisible && window.WindowState != WindowState.Minimized) shown.Add(window);
            try
            {
                for (int i = shown.Count - 1; i >= 0; i--) shown[i].Hide();
            }
            catch { Dispose(); throw; }
        }

        public void Dispose()
        {
            if (restored || System.Windows.Application.Current is null) return;
            restored = true;
            foreach (Window window in System.Windows.Application.Current.Windows)
                if (shown.Contains(window) && !window.IsVisible)
                {
                    var activates = window.ShowActivated;
                    window.ShowActivated = false;
                    try { window.Show(); }
                    finally { window.ShowActivated = activates; }
                }
        }
    }

    internal static async Task<BitmapSource?> CaptureWithHiddenExplorerAsync(
        Window owner, CaptureOptions options, CancellationToken token,
        Func<Window, CaptureOptions, CancellationToken, Task<BitmapSource?>>? capture = null)
    {
        // Linked so that either the caller's token or this owner closing cancels the capture.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        EventHandler closed = (_, _) => cancel.Cancel();
        owner.Closed += closed;
        try
        {
            // Windows are shown again when this block exits, before the catch or finally runs.
            using (HideExplorerWindows())
            {
                var image = await (capture ?? CaptureImageAsync)(owner, options, cancel.Token);
                return cancel.IsCancellationRequested ? null : image;
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return null; }
        finally
        {
            owner.Closed -= closed;
            if (owner.IsVisible && owner.ShowActivated) owner.Activate();
        }
    }

    /// <summary>
    /// Copies first, then activates the owner. When the copy fails, preview is forced so the image
    /// is not silently saved without a clipboard copy. displayPreview, when given, replaces
    /// PreviewAsync.
    /// </summary>
    internal static async Task<string> FinishCaptureAsync(Window owner, BitmapSource image,
        string folder, string fileName, string format, bool preview,
        Func<BitmapSource, string>? displayPreview = null, CaptureOptions? initialOptions = null)
    {
        var copied = await CopyCapturedImageAsync(image);
        owner.Activate();
        if (!copied)
        {
            Dialogs.Message(owner,
                "다른 프로그램이 클립보드를 사용 중이어서 바로 복사하지 못했습니다. 캡처 이미지는 미리보기에서 저장하거나 다시 복사할 수 있습니다.",
                "AI탐색기");
            preview = true;
        }
        return preview
            ? displayPreview is null
                ? await PreviewAsync(owner, image, folder, fileName, format, initialOptions: initialOptions)
                : displayPreview(image)
            : Save(image, folder, fileName, format, clipboard: false);
    }

    /// <summary>
    /// Tries up to five times with 40 ms between tries, since SetImage throws an ExternalException
    /// while another process holds the clipboard. That is at most four waits, about 160 ms; the
    /// fifth failure returns false without waiting, and other exception types propagate.
    /// </summary>
    internal static async Task<bool> CopyCapturedImageAsync(BitmapSource image)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetImage(image);
                return true;
            }
            catch (ExternalException)
            {
                if (attempt == 4) return false;
                await Task.Delay(40);
            }
        }
        return false;
    }

    internal static async Task<string?> EditExistingImageAsync(
        Window owner, string path, Func<BitmapSource, string, string, string, string>? displayPreview = null)
    {
        var image = await CaptureImageLoader.LoadAsync(path);
        // The full path resolves a relative path against the current directory before the folder
        // is taken.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var name = CaptureImageLoader.SuggestedName(path);
        var format = CaptureImageLoader.SuggestedFormat(path);
        return displayPreview is null
            ? await PreviewAsync(owner, image, folder, name, format)
            : displayPreview(image, folder, name, format);
    }

    internal static async Task<BitmapSource?> CaptureImageAsync(
        Window owner, CaptureOptions options, CancellationToken token)
    {
        // The delay must be 0–15 seconds. Region and full-screen modes wait the delay plus 200 ms,
        // so DelaySeconds 3 waits 3200 ms.
        if (options.DelaySeconds < 0 || options.DelaySeconds > 15) throw new ArgumentOutOfRangeException(nameof(options));
        token.ThrowIfCancellationRequested();
        if (options.Mode == CaptureMode.Region)
        {
            await Task.Delay(options.DelaySeconds * 1000 + 200, token);
            // The region picker works on this frozen snapshot, so changes on the live screen after
            // this point do not affect the result.
            var snapshot = ScreenImage(WinForms.SystemInformation.VirtualScreen);
            var regionPicker = new CaptureRegionPicker(owner, snapshot);
            regionPicker.ShowDialog();
            // Checked after each modal dialog because the owner may have closed while it was open.
            token.ThrowIfCancellationRequested();
            return regionPicker.Result;
        }
        if (options.Mode == CaptureMode.FullScreen)
        {
            await Task.Delay(options.DelaySeconds * 1000 + 200, token);
            return ScreenImage(WinForms.SystemInformation.VirtualScreen);
        }
        if (options.Mode is not (CaptureMode.Window or CaptureMode.ScrollingWindow))
            throw new ArgumentOutOfRangeException(nameof(options));
        // In the window modes the delay counts from after the pick: the target is brought to the
        // front, then the delay plus 220 ms passes before capture. A null pick returns null.
        var picker = new CaptureWindowPicker(owner, options.Mode == CaptureMode.ScrollingWindow);
        picker.ShowDialog();
        token.ThrowIfCancellationRequested();
        var target = picker.Result;
        if (target is null) return null;
        CaptureWindows.SetForegroundWindow(target.Handle);
        await Task.Delay(options.DelaySeconds * 1000 + 220, token);
        if (options.Mode == CaptureMode.Window) return WindowImage(target.Handle);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Scrolling capture is also cancelled after three minutes. The progress window holds the
        // same source, and any cancellation, including the timeout, returns null.
        cancel.CancelAfter(TimeSpan.FromMinutes(3));
        using var progress = new ScrollCaptureProgress(owner, cancel);
        progress.Show();
        try
        {
            var result = await ScrollingCapture.CaptureAsync(
                target.Handle, target.SelectionPoint, progress.GrabAsync,
                (captured, maximum) => progress.Update(captured, maximum), cancel.Token);
            return cancel.IsCancellationRequested ? null : result.Image;
        }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Show plus a disabled owner works like a modal dialog while letting the caller await. The
    /// task completes with SavedPath when the window closes, and RunContinuationsAsynchronously
    /// keeps the continuation out of the Closed handler.
    /// </summary>
    internal static async Task<string> PreviewAsync(
        Window owner, BitmapSource image, string folder, string fileName, string format,
        Action<CapturePreviewWindow>? configure = null, CaptureOptions? initialOptions = null)
    {
        var window = new CapturePreviewWindow(owner, image, folder, fileName, format);
        // Initial options are applied before configure, so configure can override them.
        if (initialOptions is not null) window.SetCaptureOptions(initialOptions);
        configure?.Invoke(window);
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => completion.TrySetResult(window.SavedPath);
        bool enabled = owner.IsEnabled;
        try
        {
            owner.IsEnabled = false;
            window.Show();
            return await completion.Task;
        }
        finally
        {
            // The owner gets back its earlier IsEnabled state rather than a forced true.
            owner.IsEnabled = enabled;
            if (owner.IsVisible && window.ShowActivated) owner.Activate();
        }
    }
}
