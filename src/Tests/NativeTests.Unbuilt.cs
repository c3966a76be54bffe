/*
 * Suites taken out of the pieces that held them because they call scenario bodies the first
 * commit lost or members no class of this app has, so that the rest of each piece builds. They
 * stay out of the build (README, "Left out of the build").
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    // NativeTests.Helpers.cs: placement: OwnerMonitorPlacement029, SetPlacementTest029, PlacementDpiTest029
    // and Fixture exist nowhere.
    /// <summary>
    /// Windows의 실제 HWND geometry와 WPF DPI 경계로 진행창 소유 모니터 anchor·계단식 위치를 검증한다.
    /// 합성 작업 영역 계산만으로는 Owner와 ShowInTaskbar 조합, 이동 후 재열기, 상호 이동 방지를 구분하지 못한다.
    /// </summary>
    public static async Task RunWindowPlacementUiAsync(MainWindow window, AppServices services)
    {
        // Clearing comes before waiting on the window, so a failure while waiting still reports
        // only this run's entries.
        results.Clear();
        await window.WhenReady;
        // Root folder for the fixture files written by the scenarios below.
        var root = Work(services);
        try
        {
            // Windows 명령으로 재현하기 어려운 음수 좌표·혼합 모니터 DPI·작은 작업 영역의 순수 배치를 확인한다.
            await Check("음수 모니터 좌표·혼합 DPI·작은 작업 영역에서 진행창 경계 유지", () =>
            {
                // The screens cover negative coordinates above and left of the origin, a very wide
                // monitor, a small one and one (180 by 120) smaller than the 550 by 248 popup, so
                // clamping must still keep the popup on screen.
                var screens = new[]
                {
                    new Rect(-2560, -1440, 2560, 1400),
                    new Rect(1920, 0, 3840, 2120),
                    new Rect(-900, 120, 900, 620),
                    new Rect(-100, -200, 180, 120)
                };
                // 4 screens, 4 DPI values and 3 cascade steps give 48 combinations; each work area
                // is the screen inset by 10 pixels on every side.
                foreach (var screen in screens)
                {
                    foreach (var dpi in new[] { 96, 120, 144, 192 })
                    {
                        foreach (var cascade in new[] { 0, 2, 20 })
                        {
                            var result = OwnerMonitorPlacement029.CalculatePixels(
                                screen,
                                new Rect(screen.X + 10, screen.Y + 10, screen.Width - 20, screen.Height - 20),
                                new Size(550, 248),
                                dpi,
                                cascade);
                            // The check is containment in the whole screen rectangle plus a
                            // positive size, so a zero-sized result cannot pass by being trivially
                            // inside.
                            Assert(
                                result.Width > 0 && result.Height > 0 &&
                                screen.Contains(result),
                                $"작업 영역 안 배치: {screen}, {dpi}, {result}");
                        }
                    }
                }
                // At 144 DPI the 550 DIP width must become 550 × 144 / 96 = 825 pixels, and
                // cascade step 2 must sit exactly 120 pixels below step 0, both within one pixel.
                var dense = OwnerMonitorPlacement029.CalculatePixels(
                    new Rect(-2000, 0, 2000, 1400), new Rect(-1900, 0, 1700, 1300), new Size(550, 248), 144.0, 0);
                var cascaded = OwnerMonitorPlacement029.CalculatePixels(
                    new Rect(-2000, 0, 2000, 1400), new Rect(-1900, 0, 1700, 1300), new Size(550, 248), 144.0, 2);
                Assert(Math.Abs(dense.Width - 825) < 1 && Math.Abs(cascaded.Y - dense.Y - 120) < 1,
                    "144 DPI 크기와 작업창 간격");
                return Task.CompletedTask;
            });

            await Check("진행창은 소유 창의 현재 모니터에 배치하고 이동·숨김 후 재열기를 반영", async () =>
            {
                // The synthetic owner is owned by the main window, hidden from the taskbar and
                // shown without activation, so moving it does not take focus from the run.
                var owner = new Window
                {
                    Owner = window,
                    Title = "placement029 synthetic owner",
                    Width = 650,
                    Height = 500,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = window.Left + 20,
                    Top = window.Top + 20
                };
                using var cancellation = new CancellationTokenSource();
                TaskProgressWindow popup = null;
                try
                {
                    owner.Show();
                    // The handle is read after Show because WindowInteropHelper returns a zero
                    // handle until the window's source exists.
                    var handle = new WindowInteropHelper(owner).Handle;
                    // 합성 소유 창을 옮긴 뒤 진행창을 다시 열어 현재 위치를 반영하는지 확인한다.
                    var work = OwnerMonitorPlacement029.OwnerWorkPixels(owner);
                    Assert(!work.IsEmpty, "소유 모니터 확인");
                    // The owner is capped at 900 by 650 but kept 40 pixels smaller than the work
                    // area, so both the top-left and bottom-right positions below stay on the same
                    // monitor.
                    var width = (int)Math.Min(900, work.Width - 40);
                    var height = (int)Math.Min(650, work.Height - 40);
                    SetPlacementTest029(handle, IntPtr.Zero, (int)work.X + 20, (int)work.Y + 20, width, height, 0x214);
                    popup = new TaskProgressWindow(owner, "합성 진행창", cancellation, true);
                    // Cascade step 0 is the first popup position; the 160 ms delays give the
                    // window time to take its final position before pixels are read.
                    popup.ShowForOwner(0);
                    await Task.Delay(160);
                    AssertPlacement(popup, owner, 0);

                    // Hiding, moving the owner to the bottom-right corner and showing again with
                    // step 2 checks that the position is recomputed on reopen rather than reused.
                    popup.Hide();
                    SetPlacementTest029(handle, IntPtr.Zero, (int)(work.Right - width - 20), (int)(work.Bottom - height - 20),
                        width, height, 0x214);
                    popup.ShowForOwner(2);
                    await Task.Delay(160);
                    AssertPlacement(popup, owner, 2);

                    // The owner moves again while the popup stays visible, and the expected
                    // position is recomputed from the owner's new rectangle without a reopen.
                    SetPlacementTest029(handle, IntPtr.Zero, (int)work.X + 40, (int)work.Y + 40, width, height, 0x214);
                    await Task.Delay(160);
                    AssertPlacement(popup, owner, 2);
                    Assert(!popup.ShowActivated, "진행창이 전면 포커스를 요구하지 않음");
                }
                finally
                {
                    // Finish and Close run even after a failed assertion, so no synthetic window
                    // outlives the scenario.
                    popup?.Finish();
                    owner.Close();
                }
            });

            await Check("문서 전면 표시: 최소화 복원·반환값·실제 전면 창 확인", async () =>
            {
                // The fake starts with window 1 in front and window 2 minimized; the request
                // captures window 1 as the foreground at the moment of the request.
                var platform = ForegroundFake.Create(0);
                platform.Minimized.Add(new IntPtr(2));
                var request = ForegroundRequest.Capture(new IntPtr(1), platform);
                try
                {
                    Assert(await request.RaiseAsync(new IntPtr(2), 20) == ForegroundResult.Presented,
                        "성공 시 전면 확인");
                    // A successful raise must restore and activate exactly once and pass only the
                    // given process id (20) on as allowed.
                    Assert(platform.Restores == 1 && platform.Activations == 1 && platform.Allowed.SequenceEqual(new uint[] { 20 }),
                        "정확한 대상만 복원·권한 전달");

                    var deniedPlatform = ForegroundFake.Create(0);
                    // Refused activation must come back as Denied, not Presented.
                    deniedPlatform.DenyActivation = true;
                    var blocked = ForegroundRequest.Capture(new IntPtr(1), deniedPlatform);
                    try
                    {
                        Assert(await blocked.RaiseAsync(new IntPtr(2), 20) == ForegroundResult.Denied,
                            "OS 제한을 성공으로 보고하지 않음");

                        var unchangedPlatform = ForegroundFake.Create(0);
                        // KeepForeground leaves the old window in front even though the calls
                        // report success, so the result must still be Denied; success is judged by
                        // the observed foreground.
                        unchangedPlatform.KeepForeground = true;
                        var notShown = ForegroundRequest.Capture(new IntPtr(1), unchangedPlatform);
                        try
                        {
                            Assert(await notShown.RaiseAsync(new IntPtr(2), 20) == ForegroundResult.Denied,
                                "API 성공 반환만으로 전면 성공을 주장하지 않음");
                        }
                        finally { notShown?.Dispose(); }
                    }
                    finally { blocked?.Dispose(); }
                }
                finally { request?.Dispose(); }
            });

            await Check("다른 앱으로 이동 후 돌아와도 늦은 문서 활성화·복원을 취소", async () =>
            {
                var platform = ForegroundFake.Create(0);
                platform.Minimized.Add(new IntPtr(2));
                var request = ForegroundRequest.Capture(new IntPtr(1), platform);
                try
                {
                    // Focus leaves for window 3 and returns to window 1 before the raise; the
                    // request must remember the departure and neither restore nor activate.
                    platform.ChangeForeground(new IntPtr(3));
                    platform.ChangeForeground(new IntPtr(1));
                    Assert(await request.RaiseAsync(new IntPtr(2), 20) == ForegroundResult.UserMoved,
                        "포커스 이탈 이력 유지");
                    Assert(platform.Restores == 0 && platform.Activations == 0,
                        "이탈 후 창 상태·포커스 불변");

                    var background = ForegroundFake.Create(0);
                    // When the foreground is already another app at capture time, the request
                    // starts out as UserMoved.
                    background.ChangeForeground(new IntPtr(3));
                    var fromBackground = ForegroundRequest.Capture(new IntPtr(1), background);
                    try
                    {
                        Assert(await fromBackground.RaiseAsync(new IntPtr(2), 20) == ForegroundResult.UserMoved,
                            "백그라운드 호출은 강제 활성화하지 않음");

                        var unavailable = ForegroundFake.Create(0);
                        // When foreground changes cannot be observed, the result is UserMoved with
                        // no activation, so the open itself is not blocked.
                        unavailable.FailObservation = true;
                        var untracked = ForegroundRequest.Capture(new IntPtr(1), unavailable);
                        try
                        {
                            Assert(await untracked.RaiseAsync(new IntPtr(2), 20) == ForegroundResult.UserMoved
                                    && unavailable.Activations == 0,
                                "전면 변경 관찰 실패 시에도 열기를 막지 않고 강제 활성화 생략");
                        }
                        finally { untracked?.Dispose(); }
                    }
                    finally { fromBackground?.Dispose(); }
                }
                finally { request?.Dispose(); }
            });

            await Check("대상 앱 자체 전면 전환·대화상자·PID 없는 Shell 응답 처리", async () =>
            {
                var own = ForegroundFake.Create(0);
                var request = ForegroundRequest.Capture(new IntPtr(1), own);
                try
                {
                    // The target (window 2) coming to the front on its own counts as Presented
                    // with zero activations requested.
                    own.ChangeForeground(new IntPtr(2));
                    Assert(await request.PresentProcessAsync(20) == ForegroundResult.Presented
                            && own.Activations == 0, "대상 앱의 정상 활성화 허용");
                    // Window 4 stands for a dialog owned by the target document; raising while it
                    // is in front is still reported as Presented.
                    own.ChangeForeground(new IntPtr(4));
                    Assert(await request.RaiseAsync(new IntPtr(2), 20) == ForegroundResult.Presented,
                        "대상 문서 소유 대화상자도 전면으로 인정");
                    // Process id 0 means the responding process is unknown, so the result is
                    // Unconfirmed, not Presented.
                    Assert(await request.PresentProcessAsync(0) == ForegroundResult.Unconfirmed,
                        "DDE 등 PID 불명확을 성공으로 단정하지 않음");
                }
                finally { request?.Dispose(); }
            });

            await Check("연결 앱 요청에 owner HWND 전달·동일 요청 합치기·추적 자원 해제", async () =>
            {
                var file = Path.Combine(root, "foreground029-associated.fixture");
                File.WriteAllText(file, "synthetic fixture");
                var entry = services.Files.Entry(file);
                var owner = new WindowInteropHelper(window).Handle;
                var platform = ForegroundFake.Create(owner);
                // RunContinuationsAsynchronously keeps the launcher's continuation from running
                // inline inside TrySetResult on the test's own call stack.
                var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var calls = 0;
                IntPtr captured = IntPtr.Zero;
                Task first = null;
                Task second = null;
                window.ForegroundPlatformOverride = platform;
                // The launcher records the call count and the window handle it received, then
                // blocks on release, so both opens below overlap while the first is still pending.
                window.OwnedAssociatedLauncherOverride = async (path, hwnd) =>
                {
                    calls++;
                    captured = hwnd;
                    await release.Task;
                    return new AssociatedLaunch(20);
                };
                try
                {
                    first = window.OpenAssociatedFileAsync(entry);
                    second = window.OpenAssociatedFileAsync(entry);
                    // Both opens of the same entry are issued before release; exactly one launch
                    // and one foreground observer prove the second request joined the first.
                    Assert(calls == 1 && platform.Observers == 1, "중복 Shell 실행과 추적 중복 방지");
                    release.TrySetResult(true);
                    // The five-second limit turns a hang from a lost continuation into a failure
                    // instead of a stalled run.
                    await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(5));
                    Assert(captured == owner && owner != IntPtr.Zero, "소유 탐색기 HWND 전달");
                    Assert(platform.Observers == 0, $"요청 종료 후 hook 해제: observers={platform.Observers}");
                    Assert(platform.Activations == 1,
                        $"정확한 대상 활성화: activations={platform.Activations}, foreground={platform.Foreground}, allowed={string.Join(",", platform.Allowed)}");
                }
                finally
                {
                    // TrySetResult does nothing if release is already set; calling it here keeps
                    // the awaits below from waiting forever when an assertion threw before
                    // release.
                    release.TrySetResult(true);
                    if (first != null)
                    {
                        await first;
                    }
                    if (second != null)
                    {
                        await second;
                    }
                    window.OwnedAssociatedLauncherOverride = null;
                    window.ForegroundPlatformOverride = null;
                }
            });

            await Check("느린 연결 앱 응답 중 다른 앱 작업을 시작하면 뒤늦게 포커스를 가져오지 않음", async () =>
            {
                var file = Path.Combine(root, "foreground029-delayed.fixture");
                File.WriteAllText(file, "synthetic fixture");
                var platform = ForegroundFake.Create(new WindowInteropHelper(window).Handle);
                var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Task open = null;
                window.ForegroundPlatformOverride = platform;
                window.OwnedAssociatedLauncherOverride = async (path, hwnd) =>
                {
                    await release.Task;
                    return new AssociatedLaunch(20);
                };
                try
                {
                    open = window.OpenAssociatedFileAsync(services.Files.Entry(file));
                    // While the launch is pending the user switches to window 3 and back to the
                    // explorer; the late launch result must then request no activation or restore
                    // and leave no observer.
                    platform.ChangeForeground(new IntPtr(3));
                    platform.ChangeForeground(platform.Owner);
                    release.TrySetResult(true);
                    await open.WaitAsync(TimeSpan.FromSeconds(5));
                    Assert(platform.Activations == 0 && platform.Restores == 0 && platform.Observers == 0,
                        "늦은 결과에서 포커스 요청·추적 남김 없음");
                }
                finally
                {
                    release.TrySetResult(true);
                    if (open != null)
                    {
                        await open;
                    }
                    window.OwnedAssociatedLauncherOverride = null;
                    window.ForegroundPlatformOverride = null;
                }
            });

            await Check("한글 변환 완료는 이미 표시한 전용 창을 다시 활성화하지 않음", async () =>
            {
                var pdf = Fixture(root, "sample.pdf");
                var hwp = Path.Combine(root, "foreground029-delayed.hwp");
                File.WriteAllText(hwp, "synthetic conversion fixture");
                var entry = services.Files.Entry(hwp);
                var platform = ForegroundFake.Create(new WindowInteropHelper(window).Handle);
                // The fake's UnknownProcess is set to this test process's id.
                platform.UnknownProcess = (uint)Environment.ProcessId;
                var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Task open = null;
                window.ForegroundPlatformOverride = platform;
                // The resolver waits for release (or cancellation) before returning the PDF, so
                // the viewer stays in its loading state until the test decides.
                window.DocumentPathResolverOverride = async (source, token) =>
                {
                    await release.Task.WaitAsync(token);
                    return pdf;
                };
                try
                {
                    open = window.OpenEntryAsync(entry);
                    // 80 ms lets the viewer window appear; Single fails if there is no viewer with
                    // the entry's title or more than one.
                    await Task.Delay(80);
                    var viewer = Application.Current.Windows.OfType<PdfWindow>().Single(v => v.Title == entry.Name);
                    Assert(viewer.IsVisible && viewer.IsLoading, "합성 변환 대기 창");
                    // Activations are counted from this baseline, so only requests made after the
                    // conversion finishes would fail the check.
                    var baseline = platform.Activations;
                    platform.ChangeForeground(new IntPtr(3));
                    release.TrySetResult(true);
                    await open.WaitAsync(TimeSpan.FromSeconds(12));
                    Assert(platform.Activations == baseline, "느린 변환 완료 때 전면 재요청 없음");
                    Assert(platform.Observers == 0, "뷰어 요청 수명 종료");
                    viewer.Close();
                }
                finally
                {
                    release.TrySetResult(true);
                    // ToArray takes a snapshot of matching viewers before any is closed.
                    foreach (var extra in Application.Current.Windows.OfType<PdfWindow>()
                        .Where(v => v.Title == entry.Name).ToArray())
                    {
                        extra.Close();
                    }
                    if (open != null)
                    {
                        await open;
                    }
                    window.DocumentPathResolverOverride = null;
                    window.ForegroundPlatformOverride = null;
                }
            });

            // Checked after all scenarios, so an exception the window caught during any of them
            // fails the run.
            Assert(window.LastError == null, "UI 예외: " + window.LastError);
        }
        finally
        {
            // Overrides are cleared again here in case a scenario failed before its own finally
            // ran.
            window.ForegroundPlatformOverride = null;
            window.OwnedAssociatedLauncherOverride = null;
            window.DocumentPathResolverOverride = null;
            Report(services, "placement");
        }
    }
    private static void AssertPlacement(Window popup, Window owner, int cascade)
    {
        // The expected rectangle is recomputed from the owner's current work area, rectangle and
        // DPI with the same 550 by 248 popup size, so the check follows any owner move.
        var actual = OwnerMonitorPlacement029.WindowPixels(popup);
        var work = OwnerMonitorPlacement029.OwnerWorkPixels(owner);
        var ownerRect = OwnerMonitorPlacement029.WindowPixels(owner);
        var dpi = PlacementDpiTest029(new WindowInteropHelper(owner).Handle);
        var expected = OwnerMonitorPlacement029.CalculatePixels(work, ownerRect,
            new Size(550, 248), dpi, cascade);
        Assert(!actual.IsEmpty && work.Contains(actual),
            $"현재 소유 모니터 경계 안 배치: {actual} / {work}");
        // Only X and Y are compared, with a tolerance below 3 pixels; size is covered by the
        // containment check above.
        Assert(Math.Abs(actual.X - expected.X) < 3 && Math.Abs(actual.Y - expected.Y) < 3,
            $"소유 창 이동·cascade 반영: {actual} / {expected}");
    }

    // NativeTests.TodoBoard.cs: tab strip: WM and MainWindow.NewTabAsync exist nowhere; to-do board, toolbar
    // and trash: their scenario bodies are lost.
    /// <summary>
    /// Measures where the tab strip places its items in three layouts: one tab, three tabs, and
    /// seven tabs that overflow. Each step first resets the tab count, because the steps share one
    /// window.
    /// </summary>
    public static async Task RunTabStripUiAsync(MainWindow w, AppServices s)
    {
        // `results` is shared by every run, so it is cleared before anything else. Named parts are
        // looked up only after `WhenReady`, so the window has finished building before the
        // lookups.
        results.Clear(); await w.WhenReady;
        var tabs = (TabControl)w.FindName("FolderTabs"); var plus = (Button)w.FindName("AddTabButton"); var scroll = (ScrollViewer)w.FindName("TabStripScroll");
        try
        {
            await Check("탭 한 개에서 추가 버튼 인접 배치·빈 제목 표시줄 창 이동 유지", async () =>
            {
                Assert(plus is not null && scroll is not null && w.ActualWidth > 0 && plus.ActualWidth > 0, "탭 띠 대상 실패");
                // All existing tabs are closed, then tabs are added one at a time, waiting after
                // each, until exactly one remains. This means earlier steps or runs cannot change
                // what is measured.
                foreach (var candidate in Tabs(w).ToArray()) Close(candidate); while (Tabs(w).Count < 1) { await w.NewTabAsync(); await Settle(); }
                // Forcing layout here makes `RenderSize` and the transforms below reflect the tabs
                // that were just created rather than the previous arrangement.
                tabs.UpdateLayout(); scroll.UpdateLayout();
                TabItem tab = Tabs(w).First(); var tabRect = tab.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), tab.RenderSize));
                Rect plusRect = plus.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), plus.RenderSize)); Rect scrollRect = scroll.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), scroll.RenderSize));
                // The add button must start no more than 1 px before the tab's right edge and no
                // more than 12 px after it. For example, a tab ending at 180 with the button at
                // 186 passes, but a button at 195 fails. The button must also fit vertically
                // inside the tab control.
                Assert(plusRect.Left >= tabRect.Right - 1 && plusRect.Left - tabRect.Right <= 12 && plusRect.Top >= 0 && plusRect.Bottom <= tabs.ActualHeight, "첫 탭과 추가 버튼이 떨어지거나 세로로 잘림");
                // Bottoms of the scroll area and the add button may differ by at most 1.5 px; a
                // larger gap means the first tab sits lower than the strip.
                Assert(Math.Abs(scrollRect.Bottom - plusRect.Bottom) <= 1.5, "첫 탭이 낮게 배치됨");
                // The probe point's X is the sum of the tab's right edge and the button's left
                // edge, clamped at zero. Its Y is half the window height. The point is converted
                // into window coordinates.
                var top = tabs.TransformToVisual(w); var screenPoint = top.Transform(new Point(Math.Max(tabRect.Right + plusRect.Left, 0), w.ActualHeight / 2));
                // Packs X into the low bits and Y shifted left by 16. For example, X=300 and Y=40
                // give 300 | 2621440 = 2621740.
                long lp = (long)Math.Ceiling(screenPoint.X) | ((long)Math.Ceiling(screenPoint.Y) << 16);
                // The message must return 2 for the probe point; any other result fails the
                // title-bar drag check.
                Assert(WM.SendMessageW((IntPtr)0x01000001, 0x0084, IntPtr.Zero, lp) == 2, "커스텀 탭 띠가 제목 표시줄 드래그를 보존하지 않음");
            });
            await Check("탭 세 개에서도 마지막 탭 바로 다음에 추가 버튼 표시", async () =>
            {
                foreach (var candidate in Tabs(w).ToArray()) Close(candidate); while (Tabs(w).Count < 3) { await w.NewTabAsync(); await Settle(); }
                tabs.UpdateLayout(); scroll.UpdateLayout();
                (TabItem tab, Rect rect) = Tabs(w).Select((tab, index) => (tab, rect: tab.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), tab.RenderSize)))).OrderBy(e => e.rect.Left).Last();
                Rect plusRect = plus.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), plus.RenderSize));
                // Besides placing the button, this step requires the rightmost tab to be the
                // selected one. It also requires that the tab control's template has no part named
                // "ScrollViewer".
                Assert(tabs.SelectedItem == tab && plusRect.Left >= rect.Right - 1 && plusRect.Left - rect.Right <= 12 && (object?)tabs.Template.FindName("ScrollViewer", tabs) is null, "세 탭 이후 추가 버튼이 빈 영역 오른쪽에 표시되지 않음");
            });
            await Check("넘치는 탭은 가로 스크롤·새 마지막 탭과 추가 버튼 표시", async () =>
            {
                // Seven tabs are created so that the strip overflows and the horizontal scrolling
                // case is exercised.
                foreach (var candidate in Tabs(w).ToArray()) Close(candidate); while (Tabs(w).Count < 7) { await w.NewTabAsync(); await Settle(); }
                // The scroll offset is reset to zero so the visible-edge measurement below starts
                // from the leftmost position.
                tabs.UpdateLayout(); await Settle(); scroll.ScrollToHorizontalOffset(0); scroll.UpdateLayout();
                // Takes the largest right edge among tabs that end inside the control. If no tab
                // qualifies, `Max` throws on the empty sequence and the step fails.
                double visibleRight = Tabs(w).Select(t => t.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), t.RenderSize)).Right).Where(right => right <= tabs.ActualWidth).Max();
                Assert(scroll.ScrollableWidth > 0 && scroll.ComputedHorizontalScrollBarVisibility == Visibility.Visible && visibleRight > 0, "탭 가로 스크롤 없음");
                TabItem tab = Tabs(w).Last(); tabs.SelectedItem = tab; await Settle();
                // After the last tab is selected, its left edge more than 1 px off the left side
                // means the strip did not scroll to bring it into view.
                if (tab.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), tab.RenderSize)).Left < -1) throw new InvalidOperationException("새 탭으로 스크롤하지 않음");
                var tabRect = tab.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), tab.RenderSize)); Rect plusRect = plus.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), plus.RenderSize)); Rect scrollRect = scroll.TransformToVisual(tabs).TransformBounds(new Rect(new Point(), scroll.RenderSize));
                // The last tab and the add button must both lie fully inside the control width,
                // with their bottoms aligned to the tab and scroll area within 1.5 px.
                Assert(tabRect.Right <= tabs.ActualWidth && plusRect.Left >= 0 && plusRect.Right <= tabs.ActualWidth && Math.Abs(plusRect.Bottom - tabRect.Bottom) <= 1.5 && Math.Abs(scrollRect.Bottom - tabRect.Bottom) <= 1.5, "마지막 새 탭 또는 추가 버튼이 표시 영역에 완전하지 않음");
                // Also requires at least one other `MainWindow` besides `w` to be open, and the
                // strip to still be scrollable.
                Assert(WpfApplication.Current!.Windows.OfType<MainWindow>().Count(other => other != w) >= 1 && scroll.ScrollableWidth > 0, "추가 순서 확인이 완료되지 않았거나 스크롤 가능성이 사라짐");
            });
            // Any exception the window caught during tab navigation is reported through
            // `LastError` and fails the run.
            Assert(w.LastError is null, "탭 탐색 예외: " + w.LastError);
        }
        finally { Report(s, "tab-strip"); }
    }
    public static async Task RunToolbarUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        // The same list of toolbar button names feeds both the icon-layout step and the cross-pane
        // copy/move step.
        string[] names = { "NewWindowButton", "WorkspaceOpenButton", "CutButton", "CopyButton", "PasteButton", "RenameButton",
            "DeleteButton", "MoreButton", "FavoriteButton", "TagButton", "CompressButton", "ExtractButton", "CleanupButton",
            "CompareButton", "CopyAcrossButton", "MoveAcrossButton", "IndexButton", "UndoButton", "CaptureButton", "MoaButton" };
        try
        {
            await Check("일관된 벡터 아이콘·반대편 복사/이동 구분·좁은 창 겹침 없음", () => ToolbarIcons025Async(w, s, names));
            await Check("상단 반대편 복사·이동 실제 실행과 원본·충돌 파일 보존", () => ToolbarCrossPane025Async(w, s, names));
            Assert(w.LastError is null, "상단 도구 예외: " + w.LastError);
        }
        finally { Report(s, "toolbar"); }
    }
    public static async Task RunTrashOwnerUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        // The helper step reports the second window it creates through a callback, so that
        // `finally` can close it even if the step fails.
        MainWindow? second = null;
        try
        {
            await Check("두 번째 창의 휴지통 이동은 해당 창 소유·STA 실행·진행 창 연결",
                () => TrashOwner025Async(w, s, created => second = created));
        }
        finally
        {
            // The delete override is cleared before anything else, so later runs in the same
            // process do not inherit it.
            AIExplorer.Interop.RecycleOperation.DeleteOverride = null;
            // `second` stays null if the step failed before creating the window; in that case
            // there is nothing to close.
            second?.Close();
            Report(s, "trash-owner");
        }
    }

    // NativeTests.SearchExit.cs: search filters and pane swap: their local functions (gsf…gsq, gtd…gtj) are
    // lost.
    public static async Task RunSearchFiltersUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady; w.SetPreview(false); w.SetSplit(false, true);
        string root = Path.Combine(Work(s), "검색필터026-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        string sub = Path.Combine(root, "하위"), other = Path.Combine(root, "_Archive"); Directory.CreateDirectory(sub); Directory.CreateDirectory(other);
        DateTime from = new(2026, 10, 10), to = from.AddDays(1);
        string start = gsf("문서시작.TXT", 100, from, true, "COMMON026 "), end = gsf("문서끝.md", 200, to.AddDays(1).AddSeconds(-1), true, "COMMON026 "), nested = gsf(Path.Combine("하위", "중첩.txt"), 150, to.AddHours(12), true, "COMMON026 ");
        gsf("작은.txt", 99, from, true, "COMMON026 "); gsf("큰.md", 201, to, true, "COMMON026 "); gsf("이전.txt", 150, from.AddSeconds(-1), true, "COMMON026 "); gsf("다음.txt", 150, to.AddDays(1), true, "COMMON026 ");
        gsf("제외.bin", 150, to, true, "COMMON026 "); gsf("태그없음.txt", 150, to, false, "COMMON026 "); string archived = gsf(Path.Combine("_Archive", "보관.txt"), 150, to, true, "COMMON026 ");
        string nameOnly = gsf("NAMEONLY026.txt", 160, to, false, "ordinary ");
        string bodyOnly = gsf("본문전용.txt", 160, to, false, "BODYONLY026 ");
        string noteOnly = gsf("메모전용.txt", 160, to, false, "ordinary ");
        var noteMeta = s.Files.Entry(noteOnly).Meta; noteMeta.Note = "NOTEONLY026"; s.Store.SaveMeta(noteMeta);
        await s.Documents.IndexAsync(root, true);
        var criteria = new SearchOptions
        {
            Root = root, EntryKind = "files", Extension = "*.TXT; .md,txt", MinBytes = 100, MaxBytes = 200,
            FromDate = from, ToDate = to, Tag = "업무/설계", Recursive = true
        };
        try
        {
            await Check("빈 검색어·다중 확장자·날짜 양끝·크기 경계·하위 태그 동시 적용", gsh);
            await Check("재귀·구버전 폴더·파일/폴더 구분을 양쪽 검색에서 동일 적용", gsi);
            await Check("파일명만·문서 본문만·메모 포함 검색 대상 분리", gsk);
            await Check("본문 검색은 ready 문서만·준비된 전체 범위 UI 검색", gsl);
            await Check("검색어 해제 후 조건 유지·전체 초기화·구버전 저장 검색 JSON", gsm);
            await Check("검색 필터 창·입력 검증·적용 결과·작은 창 겹침 없음", gsn);
            await Check("검색 결과 보존·원래 폴더를 내장 오른쪽 창에서 열고 항목 선택", gso);
            await Check("오른쪽 검색 결과도 왼쪽에 보존한 뒤 원래 폴더를 오른쪽에서 조회", gsq);
            Assert(w.LastError == null, "검색 필터·원래 폴더 처리 예외: " + w.LastError);
        }
        finally { Report(s, "search-filters"); }
    }
    public static async Task RunSwapPanesUiAsync(MainWindow w, AppServices s)
    {
        results.Clear();
        await w.WhenReady;
        string root = Path.Combine(Work(s), "좌우패널교환-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        string leftBefore = gtd("", 2), left = gtd("", 150), rightBefore = gtd("", 2), right = gtd("", 150);
        double oldWidth = w.Width, oldHeight = w.Height; bool oldPreview = s.Settings.PreviewVisible;
        try
        {
            w.Width = 1450; w.Height = 850; w.SetPreview(false); w.SetSplit(true, false);
            await w.NavigateAsync(leftBefore, w.PrimaryPane, true, true); await w.NavigateAsync(left, w.PrimaryPane, true, true);
            await w.NavigateAsync(rightBefore, w.SecondaryPane, true, true); await w.NavigateAsync(right, w.SecondaryPane, true, true);
            await Check("좌우 위치·복수 선택·보기·정렬·스크롤·이동 기록을 재조회 없이 한 번에 교환", gtf);
            await Check("교환한 활성 패널의 뒤로·앞으로 및 반복 교환·단일 보기 비활성", gth);
            await Check("폴더 읽기 대기 중 교환해도 완료 결과와 파일 감시 갱신이 이동한 패널에만 반영", gti);
            await Check("미리보기 식별 대기 중 교환·최신 선택 후 오래된 응답이 화면을 덮어쓰지 않음", gtj);
            Assert(w.LastError == null, "좌우 패널 교환 예외: " + w.LastError);
            string dir = Path.Combine(s.DataRoot, "screenshots"); Directory.CreateDirectory(dir);
            CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(w).Handle), dir, "swap-panes-좌우교환", "png", false);
        }
        finally { w.BeforeFolderEnumerationForTests = null; w.SelectionIdentityForTests = null; w.SetPreview(oldPreview); w.Width = oldWidth; w.Height = oldHeight; Report(s, "swap-panes"); }
    }

    // NativeTests.CoreServices.cs: SettingsWindowLayoutAsync and VerifyLegacyProfilesAsync are lost.
    private static async Task RunUpdate023UiAsync(MainWindow w, AppServices s, string root, string art)
    {
        // The UI checks run one after another on the same window, so each starts from the state
        // the previous one left.
        await Check("상단 자주 쓰는 작업·설정 아이콘·둥근 버튼·풋터", () => TopBarAndFooterAsync(w, s, root, art));
        await Check("설정 창 · 스크롤바 여백·작은 창·배율 확대", () => SettingsWindowLayoutAsync(w, s, root, art));
        await Check("캡처 전체 보기·중앙 정렬·편집 아이콘·원본 저장", () => CaptureViewAsync(w, s, root, art));
        await Check("그림판 편집 연결·임시 PNG·변경 불러오기·복원 (실행 인자 모의)", () => PaintEditAsync(w, s, root, art));
        await Check("좌측 트리 RMB · 기능 아이콘·촘촘한 행·즐겨찾기·새 폴더", () => TreeContextMenuAsync(w, s, root, art));
        await Check("경로 폴더 클릭·하위 폴더 메뉴·마우스 뒤로 앞으로·양쪽 이력", () => BreadcrumbHistoryAsync(w, s, root, art));
        await Check("빠른 선택 · 중복 미리보기 제거·마지막 선택 유지", () => QuickSelectAsync(w, s, root, art));
        await Check("이름 변경 · 일반 클릭 차단·지연 기준·F2 명시 진입", () => RenameEntryAsync(w, s, root, art));
        await Check("PDF OCR 텍스트·원본 PDF 복귀·페이지 배율 보존·반복 전환", () => PdfPreviewAsync(w, s, root, art));
        await Check("AI 요약 탭 · 기능 아이콘·미등록 때만 키 등록", () => AiSummaryTabAsync(w, s, root, art));
        await Check("파일 정리 별도 창 · 최신 후보·아카이브 경로", () => CleanupWindowAsync(w, s, root, art));
        await Check("백그라운드 인덱싱 중 탐색·이름 검색·파일 복사", () => BackgroundIndexingAsync(w, s, root, art));
    }
    private static async Task RunUpdate024CoreAsync(AppServices s, string root)
    {
        await Check("업데이트·재실행 후 분류·설정·작업환경·암호화 키 보존과 백업", async () =>
        {
            // The separate profile lets two AppServices instances open it in turn without touching
            // s.
            var profile = Path.Combine(s.DataRoot, "retention-profile");
            Directory.CreateDirectory(profile);
            var document = Path.Combine(root, "보존문서.txt");
            File.WriteAllText(document, "사용자 문서");
            string metaId;
            // The first instance saves the favorite, tag, note, theme, a workspace and a key, then
            // backs up; leaving the using block disposes it before the same profile is reopened.
            using (var before = new AppServices(profile))
            {
                var meta = before.Files.Entry(document).Meta;
                meta.Favorite = true;
                meta.Tags.Add("보존/태그");
                meta.Note = "재설치 후에도 유지";
                before.Store.SaveMeta(meta);
                // The Id is kept so the reopened store can look up the same record.
                metaId = meta.Id;
                before.Settings.Theme = "lavender";
                before.SaveSettings(before.Settings);
                new WorkspaceService(before.Store).Save("설계 작업", new FolderSession { Path = root });
                // The Guid suffix makes the key different on every run.
                before.Credentials.Save("sk-test-" + Guid.NewGuid().ToString("N"));
                before.FlushBackup();
                // The backup copy of explorer.db must exist and its fingerprint must match the
                // live database, so the backup holds the same user data.
                Assert(before.LastBackup != null && File.Exists(Path.Combine(before.LastBackup, "explorer.db")) && ProfileDatabase.FileFingerprint(Path.Combine(before.LastBackup, "explorer.db")) == ProfileDatabase.FileFingerprint(Path.Combine(profile, "explorer.db")), "자동 사용자 DB 백업과 사용자 정보 일치");
            }
            // The update snapshot must hold both the database and the encrypted key file.
            var snapshot = ProfilePersistence.Snapshot(profile, "update-test", null);
            Assert(snapshot != null && File.Exists(Path.Combine(snapshot, "explorer.db")) && File.Exists(Path.Combine(snapshot, "api-key.bin")), "DB·암호화 키 업데이트 백업");
            // Opening a new instance on the same profile stands in for a restart after an update.
            using (var after = new AppServices(profile))
            {
                var meta = after.Store.Metadata(document, metaId);
                Assert(meta.Favorite && meta.Tags.Contains("보존/태그") && meta.Note == "재설치 후에도 유지", "분류 정보 유지");
                Assert(after.Settings.Theme == "lavender" && new WorkspaceService(after.Store).List().Any(p => p.Name == "설계 작업"), "설정·작업환경 유지");
                Assert(after.Credentials.IsConfigured, "키 등록 유지");
                var exported = after.Store.ExportMetadata();
                // The restore target is a fresh store, so a count of exactly 1 means only the
                // document's record came across, and the lavender theme shows the export also
                // carries settings.
                using var restored = new Store(Path.Combine(profile, "restore-test"));
                restored.ImportMetadata(exported);
                Assert(restored.AllMeta().Count == 1 && restored.Get<Settings>("settings", new Settings()).Theme == "lavender", "설정 포함 백업 복원");
            }
            await Task.CompletedTask;
        });

        await Check("등록 상태 이벤트·외부 키 변경 감지·읽기 불가 구분", async () =>
        {
            var profile = Path.Combine(s.DataRoot, "credential-state");
            Directory.CreateDirectory(profile);
            // Two services on one profile stand in for two windows or processes; only second
            // listens, and it counts with Interlocked in case Changed fires on another thread.
            using var first = new CredentialService(profile);
            using var second = new CredentialService(profile);
            var changes = 0;
            second.Changed += () => Interlocked.Increment(ref changes);
            first.Save("sk-test-" + Guid.NewGuid().ToString("N"));
            // This polls up to 40 × 30 ms, about 1.2 s, for the other instance to notice the new
            // key.
            for (var i = 0; i < 40 && !second.IsConfigured; i++) await Task.Delay(30);
            Assert(first.IsConfigured && second.IsConfigured && changes > 0, "다른 창·프로세스 키 등록 감지");
            first.Remove();
            // The same bounded wait applies to noticing removal.
            for (var i = 0; i < 40 && second.State != CredentialState.Missing; i++) await Task.Delay(30);
            Assert(second.State == CredentialState.Missing, "삭제 감지");
            // Three arbitrary bytes make the key file exist but fail to read; after Refresh the
            // state must be Unreadable, not Missing.
            File.WriteAllBytes(Path.Combine(profile, "api-key.bin"), new byte[] { 1, 2, 3 });
            second.Refresh();
            Assert(second.State == CredentialState.Unreadable, "손상 키를 미등록과 구분");
        });

        await Check("빠른 아카이브 · 전체 파일 읽기 없는 서명·변경 감지·복원", async () =>
        {
            // 32 × 1024 × 1024 = 33,554,432 bytes. SetLength sizes the file without writing its
            // content.
            const long size = 32L * 1024 * 1024;
            var folder = Path.Combine(root, "빠른아카이브");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "대용량_v1.bin");
            using (var stream = new FileStream(file, FileMode.CreateNew)) stream.SetLength(size);
            var destination = Path.Combine(folder, "_Archive");
            Directory.CreateDirectory(destination);
            var watch = Stopwatch.StartNew();
            var op = await s.Files.ExecuteAsync("archive", new[] { file }, destination, "keep");
            watch.Stop();
            // The stat-v1: prefix marks a signature built from file metadata, not a full content
            // read.
            Assert(op.Items[0].Signature.StartsWith("stat-v1:"), "아카이브는 파일 메타데이터 서명");
            await s.Files.UndoAsync(op);
            Assert(File.Exists(file), "아카이브 복원");
            op = await s.Files.ExecuteAsync("archive", new[] { file }, destination, "keep");
            // Changing the archived copy after the move must make the undo refuse it.
            File.AppendAllText(op.Items[0].To, "수정");
            // UndoAsync must report a result beginning with 변경됨 and leave the changed file in the
            // archive.
            Assert((await s.Files.UndoAsync(op)).Any(r => r.StartsWith("변경됨")) && File.Exists(op.Items[0].To), "수정한 아카이브 보존");
            // The measured move time is written under DataRoot for later inspection.
            File.WriteAllText(Path.Combine(s.DataRoot, "archive-performance.json"), JsonSerializer.Serialize(new { bytes = size, moveMs = watch.Elapsed.TotalMilliseconds, method = "metadata signature; no content hash for same-drive move" }));
        });

        await Check("작업환경 여러 개 · 기존 항목 유지·이름 변경·삭제", () =>
        {
            var workspaces = new WorkspaceService(s.Store);
            // A single stored "workspace" value stands in for a legacy entry; Single throws unless
            // List shows it with Id legacy-workspace.
            s.Store.Set("workspace", new FolderSession { Path = root });
            workspaces.List().Single(p => p.Id == "legacy-workspace");
            var one = workspaces.Save("업무", new FolderSession { Path = root });
            // Saving the same name twice must give two distinct names. "At least 3" counts the
            // legacy entry and both saves.
            var two = workspaces.Save("업무", new FolderSession { Path = "favorites" });
            Assert(one.Name != two.Name && workspaces.List().Count >= 3, "여러 이름 저장·기존 항목 보존");
            workspaces.Rename(two.Id, "검토");
            workspaces.Delete(one.Id);
            Assert(workspaces.List().Any(p => p.Name == "검토") && !workspaces.List().Any(p => p.Id == one.Id), "관리");
            return Task.CompletedTask;
        });

        await VerifyParallelFilesAsync(s, root);
        await VerifyLegacyProfilesAsync(s, root);
    }

    // NativeTests.StoreMigration.cs: FilePane.Sort/SortDir/LoadAsync/Grid, SortKey, SortDir and
    // MainWindow.PreviewActive exist nowhere.
    /// <summary>
    /// screenshots is the output folder that Snap writes PNG captures into.
    /// </summary>
    static async Task RunPersistenceAndAssert(string screenshots)
    {
        // A GUID-named root keeps repeated or parallel runs apart and lets cleanup delete one tree
        // recursively.
        string root = Path.Combine(Path.GetTempPath(), "aiexplorer-release211-native-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string folder = Path.Combine(root, "selection");
        string childFolder = Path.Combine(folder, "child");
        Directory.CreateDirectory(childFolder);
        // "1234" and "5678" are four bytes each, so a.txt plus c.txt give the 8-byte total
        // expected later.
        File.WriteAllText(Path.Combine(folder, "a.txt"), "1234");
        File.WriteAllText(Path.Combine(childFolder, "c.txt"), "5678");
        var s = new AppServices(Path.Combine(root, "app.db"));
        // Turned off so the listing is not filtered by that option while the test picks entries by
        // path.
        s.Files.HideProtectedFiles = false;
        var w = new MainWindow(s);
        w.Show();
        // Lets the window lay out; Snap and the icon hit test read ActualWidth and ActualHeight,
        // which stay zero before layout.
        await Settle();

        void Snap(FrameworkElement view, string name) => CaptureService.Save(CaptureService.Snapshot(view, (int)view.ActualWidth, (int)view.ActualHeight), screenshots, name, "png", false);
        Window Find() => Application.Current.Windows.OfType<Window>().Single(item => item.Owner == w && item.Title == "AI 작업");

        // The helper checks run first and in order; each builds and disposes its own Store under
        // root.
        await MigrationAndBackupAssert(root);
        await BackupCompactionAssert(root);
        await PublishAssert(root);
        await TodoAssert(root);

        {
            FilePane pane = w.PrimaryPane;
            // Details mode: the test expects a 59-pixel-tall region from the top to touch two rows
            // and a 29-pixel one to touch only the first.
            w.SetLargeIcons211(false);
            pane.SelectContentRegion(new Rect(0, 0, 40, 59), ModifierKeys.None);
            Assert(pane.Selected.Count == 2, "두 행 영역 선택");
            HashSet<FileEntry> before = pane.Selected.ToHashSet();
            // With Ctrl and the earlier set passed as the base, rows inside the new region are
            // toggled, so the first row drops out and 2 becomes 1.
            pane.SelectContentRegion(new Rect(0, 0, 40, 29), ModifierKeys.Control, before);
            Assert(pane.Selected.Count == 1, "Ctrl로 겹친 행 해제");
            pane.ClearSelection211();
            Assert(pane.Selected.Count == 0, "빈 영역 선택 해제");
            // Icon mode needs a settle so IconView has items and a width before the region hit
            // test; the long message on the next assert dumps that layout state for diagnosis.
            w.SetLargeIcons211(true);
            await Settle();
            pane.SelectContentRegion(new Rect(5, 5, 120, 118), ModifierKeys.None);
            Assert(pane.Selected.Count == 1, $"아이콘 첫 영역 선택: selected={pane.Selected.Count}; mode={pane.Options.LargeIcons}; items={pane.IconView.Items.Count}; entries={pane.Entries.Count}; width={pane.IconView.ActualWidth}");
            // Restores details mode for the steps that select through Grid.
            w.SetLargeIcons211(false);
        }
        {
            // A separate WorkspaceService over the same store proves the presets reached
            // persistence and are not only held by the window.
            var svc = new WorkspaceService(s.Store);
            WorkspacePreset first = w.SaveNamedWorkspace("검증 작업환경");
            // The picker gets SaveNamedWorkspace as its save callback; the test only checks that
            // the button exists.
            var picker = new WorkspacePickerWindow(w, svc, w.SaveNamedWorkspace);
            Assert(picker.SaveCurrentButton != null, "열기 창에 현재 작업환경 저장 버튼");
            WorkspacePreset second = w.SaveNamedWorkspace("두 번째 작업환경");
            // Both ids must be listed, so saving a second named preset must not replace the first.
            Assert(svc.List().Any(x => x.Id == first.Id) && svc.List().Any(x => x.Id == second.Id), "여러 작업환경 보존");
            picker.Close();
            await Task.CompletedTask;
        }
        try
        {
            await AiFailureAndValidationAssert(root);
            Snap(w, "release211-window");
            // Sort is set before loading; the row is then found by path, so the chosen index does
            // not depend on the sort result.
            w.PrimaryPane.Sort = SortKey.Kind;
            w.PrimaryPane.SortDir = SortDir.Asc;
            await w.PrimaryPane.LoadAsync(s.Files.Entry(folder));
            // Waits for the load's own selection to settle before the test overrides
            // SelectedIndex.
            await NativeTests.WaitForSelection(w.PrimaryPane);
            w.PrimaryPane.Grid.SelectedIndex = w.PrimaryPane.Entries.FindIndex(item => item.Path == Path.Combine(folder, "a.txt"));
            await w.PreviewActive();
            Snap(w.DocumentPreview, "release211-document");
            FileEntry child = s.Files.Entry(childFolder);
            // The folder and the file inside it are both selected, so c.txt is reachable twice; 8
            // bytes and 2 counted files mean it is counted once.
            FileEntry[] selected = [child, s.Files.Entry(Path.Combine(childFolder, "c.txt")), s.Files.Entry(Path.Combine(folder, "a.txt"))];
            // The same tag on all three entries makes it the only common tag, which the Tags check
            // compares as a plain string.
            selected[0].Meta.Tags.Add("공통");
            selected[1].Meta.Tags.Add("공통");
            selected[2].Meta.Tags.Add("공통");
            // Runs the calculation off the UI thread with a token that never cancels.
            SelectionProperties properties = await Task.Run(() => SelectionProperties.Calculate(selected, CancellationToken.None));
            Assert(properties.Bytes == 8 && properties.CountedFiles == 2 && properties.SelectedFiles == 2 && properties.SelectedFolders == 1, "중복 없는 크기·개수");
            Assert(properties.Extensions[".txt"] == 2 && properties.Tags == "공통", "확장자·공통 태그");
            using var cts = new CancellationTokenSource();
            // The token is cancelled before the call, so Calculate is expected to throw
            // OperationCanceledException; any other outcome leaves cancelled false.
            cts.Cancel();
            bool cancelled = false;
            try { SelectionProperties.Calculate(selected, cts.Token); }
            catch (OperationCanceledException) { cancelled = true; }
            Assert(cancelled, "긴 폴더 합계 중단");
            await w.DocumentPreview.ShowAggregate(selected);
            // An aggregate view shows no single document, yet the AI selection keeps all three
            // entries.
            Assert(w.DocumentPreview.Current == null && w.DocumentPreview.AiSelection.Count == 3, "선택 범위를 보존한 합계 정보");
            await Settle(); Snap(w, "release211-aggregate");
        }
        finally { w.Close(); s.Dispose(); if (Directory.Exists(root)) Directory.Delete(root, true); }
    }
}
