/*
 * Drives the screen-capture flow end to end against live WPF windows, recording each labelled
 * check through Check and Assert and reporting them together at the end. The first three checks
 * call CaptureService.CaptureWithModeSelectionAsync with injected capture and completion
 * delegates, while DispatcherTimer ticks find the visible picker or setup window and raise key or
 * click events in place of a user. The remaining checks share one preview session started by
 * CaptureService.PreviewAsync, so they must run in this order, each building on the document,
 * saved path and clipboard state left by the previous one. That session task completes only when
 * the preview window closes, which the last check and the finally block rely on.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Markdig;
using AIExplorer.Services;
using AIExplorer.Views;
namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// Waits for owner.WhenReady before creating any window, since every check opens windows owned
    /// by or compared against the explorer.
    /// </summary>
    public static async Task RunCaptureQuickAsync(MainWindow owner, AppServices services)
    {
        // The results are cleared first so the report written at the end holds only this run's
        // checks.
        results.Clear();
        await owner.WhenReady;
        // Every capture and save in this run targets this scratch folder; CreateDirectory does
        // nothing if it already exists.
        string dir = Path.Combine(Work(services), "quick-capture"); Directory.CreateDirectory(dir);
        await Check("스크롤 캡처 진행 창을 닫으면 대기 중인 캡처 취소", async () =>
        {
            using var cancel = new CancellationTokenSource();
            // The progress window gets the same cancellation source, so closing the window is what
            // should cancel the pending grab.
            var progress = new ScrollCaptureProgress(owner, cancel);
            try
            {
                progress.Show();
                var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
                // The grab is started but not awaited, so Close runs while it is still pending; a
                // 1×1 rectangle at the virtual-screen origin keeps it small.
                var grab = progress.GrabAsync(new System.Drawing.Rectangle(bounds.X, bounds.Y, 1, 1));
                progress.Close();
                // A normal completion throws to fail the check; only OperationCanceledException,
                // which TaskCanceledException also derives from, counts as success.
                try { await grab; throw new InvalidOperationException("진행 창이 닫힌 뒤 캡처가 계속됨"); }
                catch (OperationCanceledException) { }
                Assert(cancel.IsCancellationRequested && owner.IsVisible, "진행 창 닫기만으로 캡처 취소");
            }
            finally { progress.Dispose(); }
        });
        await Check("자동 영역 선택 Esc 후 화면 캡처 창에서 창 캡처로 전환", async () =>
        {
            bool escaped = false, chooserShown = false, hiddenAgain = false;
            int completed = 0;
            // ShowDialog inside the capture delegate blocks the awaiting code, so a 30 ms timer
            // ticking in the nested dispatcher loop is what drives the modal windows.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            timer.Tick += (_, _) =>
            {
                var selector = Application.Current.Windows.Cast<Window>()
                    .OfType<CaptureRegionPicker>().FirstOrDefault(w => w.IsVisible);
                // The escaped flag makes Escape go out once, even though the timer keeps ticking
                // until the setup window appears.
                if (selector is not null && !escaped)
                {
                    escaped = true;
                    // RaiseEvent needs RoutedEvent set explicitly, and the key event is tied to
                    // the picker's own presentation source so it routes through that window.
                    selector.RaiseEvent(new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice, PresentationSource.FromVisual(selector), Environment.TickCount, System.Windows.Input.Key.Escape) { RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent });
                }
                var chooser = Application.Current.Windows.Cast<Window>()
                    .OfType<CaptureSetupWindow>().FirstOrDefault(w => w.IsVisible);
                if (chooser is null) return;
                // Records whether the setup window appeared with Region preselected while the
                // explorer was still visible.
                chooserShown = owner.IsVisible && chooser.SelectedMode == CaptureMode.Region;
                // The timer stops before clicking so a later tick cannot click the mode or confirm
                // button a second time.
                timer.Stop();
                chooser.ModeButtons[CaptureMode.Window].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // The confirm button is the one with IsDefault; Single throws if there are none or
                // several, which fails the check.
                TodoVisual<System.Windows.Controls.Button>(chooser).Single(button => button.IsDefault)
                    .RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            };
            timer.Start();
            try
            {
                // The capture delegate is called twice here: first with Region, showing the picker
                // and returning whatever it reports after Escape, then with Window after the mode
                // switch.
                string? saved = await CaptureService.CaptureWithModeSelectionAsync(owner, dir, CaptureMode.Region,
                    (current, options, _) =>
                    {
                        if (options.Mode == CaptureMode.Region)
                        {
                            var picker = new CaptureRegionPicker(current, ColorImage(300, 200, Colors.SkyBlue));
                            picker.ShowDialog();
                            return Task.FromResult(picker.Result);
                        }
                        // Records whether the explorer was hidden while the window-mode capture
                        // ran.
                        hiddenAgain = options.Mode == CaptureMode.Window && !owner.IsVisible;
                        return Task.FromResult<BitmapSource?>(ColorImage(320, 200, Colors.SkyBlue));
                    },
                    (image, options) =>
                    {
                        // The completion delegate must receive the 320-pixel window capture, not
                        // the 300-pixel picker image; its returned path becomes the method's
                        // result.
                        Assert(owner.IsVisible && options.Mode == CaptureMode.Window && image.PixelWidth == 320, "창 캡처를 기존 편집 경로에 전달");
                        completed++;
                        return Task.FromResult<string?>("fixture.png");
                    });
                // completed == 1 shows the completion step ran exactly once across the Escape and
                // the retry.
                Assert(escaped && chooserShown && hiddenAgain && completed == 1 && saved == "fixture.png" && owner.IsEnabled, "Esc, 모드 선택 및 캡처 완료 순서");
            }
            finally { timer.Stop(); }
        });
        await Check("선택 창까지 취소하면 이미지 저장·복사 없이 탐색기로 복귀", async () =>
        {
            bool dismissed = false;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            timer.Tick += (_, _) =>
            {
                var chooser = Application.Current.Windows.Cast<Window>()
                    .OfType<CaptureSetupWindow>().FirstOrDefault(w => w.IsVisible);
                if (chooser is null) return;
                timer.Stop(); dismissed = true;
                // Dismisses the setup window through the button marked IsCancel.
                TodoVisual<System.Windows.Controls.Button>(chooser).Single(button => button.IsCancel)
                    .RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            };
            timer.Start();
            try
            {
                // The completion delegate throws, so any attempt to save or copy after cancelling
                // fails the check.
                var result = await CaptureService.CaptureWithModeSelectionAsync(owner, dir, CaptureMode.Region,
                    (_, _, _) => Task.FromResult<BitmapSource?>(null),
                    (_, _) => throw new InvalidOperationException("취소 후 저장 또는 복사"));
                Assert(dismissed && result is null && owner.IsVisible && owner.IsEnabled, "선택 창 닫기 후 정상 복귀");
            }
            finally { timer.Stop(); }
        });
        // The configure callback captures these locals, and later checks read them; clipboard and
        // copies record every image handed to ClipboardWriter.
        CapturePreviewWindow? window = null; BitmapSource? clipboard = null; int copies = 0; Exception? captureError = null;
        var session = CaptureService.PreviewAsync(owner, ColorImage(800, 500, Colors.WhiteSmoke), dir, "첫캡처", "png", view =>
        {
            window = view;
            // ShowActivated false keeps the preview from taking focus when it opens.
            view.ShowActivated = false;
            view.ClipboardWriter = image => { clipboard = image; copies++; return Task.FromResult(true); };
            view.CaptureError = error => captureError = error;
        }, null);
        try
        {
            // window! assumes the configure callback has already run by the time Settle returns.
            await Settle();
            var w = window!;
            await Check("상단 아이콘 도구 모음과 원클릭 캡처 방식", async () =>
            {
                Assert(w.IsVisible && !owner.IsEnabled && !session.IsCompleted, "편집 세션 유지");
                Assert(System.Windows.Automation.AutomationProperties.GetName(w.NewCaptureButton) == "새 캡처" && w.CaptureModeButtons.Count == 4, "새 캡처와 4개 방식");
                Assert(w.CaptureModeButtons.Values.All(button => button.IsVisible && button.Content is System.Windows.Controls.Image), "보이는 벡터 아이콘");
                // TranslatePoint(default, w) gives each element's top-left corner in window
                // coordinates, so a smaller Y means the button sits above the image.
                var captureY = w.NewCaptureButton.TranslatePoint(default, w).Y;
                var imageTop = w.Viewport.TranslatePoint(default, w).Y;
                Assert(captureY < imageTop, "캡처 시작 아이콘이 미리보기 위에 있음");
                // Only gives the async lambda something to await.
                await Task.CompletedTask;
            });
            await Check("재캡처 시 편집·탐색기 창 제외와 같은 세션 복귀", async () =>
            {
                // A mark is added so undo can show that the previous capture's annotations come
                // back with it.
                w.Document.Add(new CaptureMark("rectangle", [new(30, 30), new(150, 100)], Colors.Crimson, 4, "", 24));
                // The provider below expects DelaySeconds == 3 for this delay choice.
                w.DelayChoice.SelectedIndex = 1;
                bool observed = false;
                w.CaptureProvider = async (current, options, token) =>
                {
                    observed = true;
                    Assert(ReferenceEquals(current, w) && !w.IsVisible && !owner.IsVisible, "캡처 중 자신의 창 숨김");
                    Assert(options.Mode == CaptureMode.Region && options.DelaySeconds == 3, "방식과 대기 시간 전달");
                    // Passes the token so the delay can be cancelled.
                    await Task.Delay(30, token);
                    return ColorImage(480, 320, Colors.SkyBlue);
                };
                bool ok = await w.StartNewCaptureAsync(CaptureMode.Region);
                Assert(observed && ok && w.IsVisible && owner.IsVisible && !owner.IsEnabled && !session.IsCompleted, "닫거나 다시 열 필요 없는 복귀");
                // A recapture replaces the image, clears the marks and copies the new 480-pixel
                // image at once.
                Assert(w.Document.Width == 480 && w.Document.Height == 320 && w.Document.Marks.Count == 0 && clipboard?.PixelWidth == 480, "새 이미지와 즉시 복사");
                // One Undo brings back both the 800-pixel image and its mark, so the whole
                // recapture is a single undo step.
                w.Document.Undo();
                Assert(w.Document.Width == 800 && w.Document.Marks.Count == 1, "실행 취소로 이전 캡처·주석 복원");
                w.Document.Redo();
                Assert(w.Document.Width == 480 && w.Document.Marks.Count == 0, "새 캡처 다시 실행");
            });
            await Check("캡처 취소 시 이미지·주석·크롭과 클립보드 보존", async () =>
            {
                w.SelectTool("crop");
                var crop = w.Editor.CropSelection;
                // Snapshots the revision and copy count so the cancelled capture can be shown to
                // change neither.
                int revision = w.Document.Revision, count = copies;
                w.CaptureProvider = (_, _, _) => Task.FromResult<BitmapSource?>(null);
                Assert(!await w.StartNewCaptureAsync(CaptureMode.Window), "선택 취소");
                Assert(w.Document.Revision == revision && w.Editor.Tool == "crop" &&
                    w.Editor.CropSelection == crop && copies == count, "취소해도 기존 편집 상태 그대로");
                Assert(w.IsVisible && !session.IsCompleted && !w.IsCapturing, "창·세션·입력 복귀");
                // Puts the select tool back so later checks do not run in crop mode.
                w.SelectTool("select");
            });
            await Check("실패 후 편집 상태와 다시 캡처 버튼 복구", async () =>
            {
                int revision = w.Document.Revision;
                // The provider throws synchronously rather than returning a faulted task; the
                // window must still report it through CaptureError.
                w.CaptureProvider = (_, _, _) => throw new IOException("검증용 캡처 실패");
                Assert(!await w.StartNewCaptureAsync(CaptureMode.FullScreen) && captureError is IOException, "실패 전달");
                Assert(w.Document.Revision == revision && w.IsVisible && w.NewCaptureButton.IsEnabled && !session.IsCompleted, "기존 편집과 재시도 유지");
            });
            await Check("연속 클릭 중복 방지와 선택한 방식 재사용", async () =>
            {
                // RunContinuationsAsynchronously stops SetResult from running the awaiting
                // continuation inline inside this check.
                var completion = new TaskCompletionSource<BitmapSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
                int requested = 0;
                w.CaptureProvider = (_, options, _) =>
                {
                    requested++;
                    Assert(options.Mode == CaptureMode.Window, "창 캡처 선택");
                    return completion.Task;
                };
                var first = w.StartNewCaptureAsync(CaptureMode.Window);
                // The short delay gives the first call time to enter its capturing state.
                await Task.Delay(15);
                Assert(w.IsCapturing && !w.NewCaptureButton.IsEnabled, "처리 중 버튼 비활성");
                // The second call must return false without reaching the provider, so requested
                // stays 1.
                Assert(!await w.StartNewCaptureAsync(CaptureMode.Region) && requested == 1, "중복 클릭 차단");
                completion.SetResult(ColorImage(520, 360, Colors.LightGreen));
                Assert(await first, "첫 캡처 완료");
                bool buttonCalled = false;
                w.CaptureProvider = (_, options, _) =>
                {
                    // Clicking the button must reuse Window, the last mode that completed, and not
                    // the Region mode of the rejected call.
                    buttonCalled = true; Assert(options.Mode == CaptureMode.Window, "새 캡처는 직전 방식 재사용");
                    return Task.FromResult<BitmapSource?>(ColorImage(540, 380, Colors.Bisque));
                };
                w.NewCaptureButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await Settle();
                Assert(buttonCalled && w.Document.Width == 540 && w.IsVisible, "실제 버튼 경로");
            });
            await Check("숨긴 편집 창에서 선택 대화상자 사용 후에도 세션 유지", async () =>
            {
                bool dialogShown = false;
                w.CaptureProvider = (current, _, _) =>
                {
                    // A modal dialog owned by the hidden editor is opened and then closed by a
                    // timer after 100 ms, checking that the nested modal loop does not end the
                    // session.
                    var picker = new Window { Owner = current, Title = "검증용 영역 선택", Width = 240, Height = 100,
                        ShowActivated = false, ShowInTaskbar = false, Content = new System.Windows.Controls.TextBlock { Text = "합성 캡처 선택", Margin = new Thickness(20) } };
                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                    timer.Tick += (_, _) => { timer.Stop(); dialogShown = picker.IsVisible; picker.Close(); };
                    timer.Start(); picker.ShowDialog();
                    return Task.FromResult<BitmapSource?>(ColorImage(560, 390, Colors.MistyRose));
                };
                Assert(await w.StartNewCaptureAsync(CaptureMode.Region) && dialogShown && !session.IsCompleted && w.IsVisible, "모달 선택이 편집 세션을 끝내지 않음");
            });
            await Check("저장·복사 후 창 유지와 원본 덮어쓰기 방지", async () =>
            {
                // The clipboard should hold the 560-pixel image from the previous check.
                await w.SaveAndCopyAsync();
                string first = w.SavedPath;
                Assert(File.Exists(first) && clipboard?.PixelWidth == 560 && w.IsVisible && !session.IsCompleted, "저장·복사 후 바로 재캡처 가능");
                // Saving again must choose a new path and leave the first file in place.
                await w.SaveAndCopyAsync();
                Assert(w.SavedPath != first && File.Exists(first) && File.Exists(w.SavedPath), "이름 중복 시 별도 파일");
                // Reopening the saved file from disk confirms the written dimensions.
                var loaded = await CaptureImageLoader.LoadAsync(w.SavedPath);
                Assert(loaded.PixelWidth == 560 && loaded.PixelHeight == 390, "실제 저장 파일 재열기");
                // A PNG signature over damaged data is refused with the message for the user.
                string broken = Path.Combine(Path.GetDirectoryName(w.SavedPath)!, "손상.png");
                File.WriteAllBytes(broken, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 1, 2, 3]);
                try { await CaptureImageLoader.LoadAsync(broken); throw new InvalidOperationException("손상된 이미지를 열었습니다."); }
                catch (InvalidDataException) { }
                await w.CopyImageAsync();
                Assert(clipboard?.PixelHeight == 390, "복사 단독 동작");
            });
            await Check("좁은 창에서도 캡처 아이콘 접근과 편집 도구 유지", async () =>
            {
                // UpdateLayout forces a layout pass so the positions read below reflect the
                // compact 680×640 size.
                w.Width = 680; w.Height = 640; await Settle(); w.UpdateLayout();
                var captureButton = w.NewCaptureButton;
                var point = captureButton.TranslatePoint(default, w);
                Assert(point.X >= 0 && point.Y >= 0 && captureButton.ActualWidth > 60, "새 캡처 버튼 노출");
                Assert(w.Viewport.ActualHeight > 90 && w.SaveButton.IsVisible, "이미지 영역과 저장 버튼");
                string screenshots = Path.Combine(services.DataRoot, "screenshots"); Directory.CreateDirectory(screenshots);
                // Snapshots of the compact and wide layouts are written under DataRoot/screenshots
                // for visual inspection.
                CaptureService.Save(CaptureService.Snapshot(w, (int)w.ActualWidth, (int)w.ActualHeight), screenshots, "capture212-compact", "png", false);
                w.Width = 1040; w.Height = 780; await Settle();
                CaptureService.Save(CaptureService.Snapshot(w, (int)w.ActualWidth, (int)w.ActualHeight), screenshots, "capture212-toolbar", "png", false);
            });
            await Check("닫을 때 마지막 저장 결과 반환·탐색기 입력 복원", async () =>
            {
                // Closing should complete the session with the last saved path and re-enable the
                // explorer.
                string expected = w.SavedPath;
                w.Close();
                Assert(await session == expected && owner.IsEnabled, "닫기 시에만 세션 완료");
            });
        }
        finally
        {
            // The session completes only when the window closes, so a window left open by a failed
            // check is closed before awaiting it.
            if (window?.IsVisible == true) window.Close();
            await session;
            // Writes this run's results under the capture-quick212 name.
            NativeTests.Report(services, "capture-quick212");
        }
    }
}
