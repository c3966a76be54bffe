/*
 * Small topmost window shown while a scrolling capture runs. It holds the capture's cancellation
 * source: closing the window or pressing "중단" cancels it. GrabAsync, which ScrollingCapture calls
 * for every view, hides the window, waits for the screen to repaint, grabs the bounds and shows it
 * again without taking focus, so the window never appears in the stitched image. Update reports
 * the frames joined so far and the stitched height.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace AIExplorer.Views;

public sealed class ScrollCaptureProgress : Window, IDisposable
{
    readonly CancellationTokenSource cancel;
    readonly TextBlock status = new() { Text = "스크롤할 영역을 찾는 중입니다…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    bool closed;

    public ScrollCaptureProgress(Window owner, CancellationTokenSource cancel)
    {
        this.cancel = cancel;
        Owner = owner;
        Title = "스크롤 캡처";
        Width = 380; Height = 170; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false;
        FontFamily = PopupPresentation.TextFont; FontSize = 12;
        SetResourceReference(BackgroundProperty, "ExplorerSurface");
        SetResourceReference(ForegroundProperty, "ExplorerText");
        var root = new StackPanel { Margin = new Thickness(18) };
        Content = root;
        root.Children.Add(status);
        root.Children.Add(new ProgressBar { Height = 4, IsIndeterminate = true, Margin = new Thickness(0, 0, 0, 12) });
        var stop = Dialogs.Button("중단", Close);
        stop.IsCancel = true; stop.HorizontalAlignment = HorizontalAlignment.Right;
        root.Children.Add(stop);
        Closed += (_, _) => { closed = true; cancel.Cancel(); };
        SourceInitialized += (_, _) => Interop.ShellInterop.ApplyWindowTheme(this);
    }

    public async Task<BitmapSource> GrabAsync(System.Drawing.Rectangle bounds)
    {
        Hide();
        try
        {
            await Task.Delay(80, cancel.Token);
            return CaptureService.ScreenImage(bounds);
        }
        finally { if (!closed) Show(); }
    }

    public void Update(int captured, int maximum) =>
        status.Text = $"화면 {captured:N0}개를 이어 붙였습니다 · 높이 {maximum:N0}px\n끝까지 스크롤하면 자동으로 마칩니다.";

    public void Dispose()
    {
        if (!closed) Close();
    }
}
