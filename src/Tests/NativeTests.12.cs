/*
 * Runs interface checks against a live main window and its services, then supplies shared helpers
 * for other checks. The placement run first tests the placement arithmetic in isolation, then
 * shows a real progress popup for a synthetic owner window and moves that owner. It then drives
 * foreground requests through a fake platform and opens files end to end through the window's
 * override hooks. Each scenario installs its overrides and removes them in its own finally, and
 * the outer finally clears them again before reporting. The remaining helpers build simulated AI
 * error replies, fixture files, zip entries, PNG images, image hashes and key presses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using AIExplorer.Interop;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// Windows의 실제 HWND geometry와 WPF DPI 경계로 진행창 소유 모니터 anchor·계단식 위치를 검증한다.
    /// 합성 작업 영역 계산만으로는 Owner와 ShowInTaskbar 조합, 이동 후 재열기, 상호 이동 방지를 구분하지 못한다.
    /// </summary>
    public static async Task RunWindowPlacement029UiAsync(MainWindow window, AppServices services)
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
                    AssertPlacement029(popup, owner, 0);

                    // Hiding, moving the owner to the bottom-right corner and showing again with
                    // step 2 checks that the position is recomputed on reopen rather than reused.
                    popup.Hide();
                    SetPlacementTest029(handle, IntPtr.Zero, (int)(work.Right - width - 20), (int)(work.Bottom - height - 20),
                        width, height, 0x214);
                    popup.ShowForOwner(2);
                    await Task.Delay(160);
                    AssertPlacement029(popup, owner, 2);

                    // The owner moves again while the popup stays visible, and the expected
                    // position is recomputed from the owner's new rectangle without a reopen.
                    SetPlacementTest029(handle, IntPtr.Zero, (int)work.X + 40, (int)work.Y + 40, width, height, 0x214);
                    await Task.Delay(160);
                    AssertPlacement029(popup, owner, 2);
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
                var platform = ForegroundFake029.Create(0);
                platform.Minimized.Add(new IntPtr(2));
                var request = ForegroundRequest029.Capture(new IntPtr(1), platform);
                try
                {
                    Assert(await request.RaiseAsync(new IntPtr(2), 20) == ForegroundResult029.Presented,
                        "성공 시 전면 확인");
                    // A successful raise must restore and activate exactly once and pass only the
                    // given process id (20) on as allowed.
                    Assert(platform.Restores == 1 && platform.Activations == 1 && platform.Allowed.SequenceEqual(new uint[] { 20 }),
                        "정확한 대상만 복원·권한 전달");

                    var deniedPlatform = ForegroundFake029.Create(0);
                    // Refused activation must come back as Denied, not Presented.
                    deniedPlatform.DenyActivation = true;
                    var blocked = ForegroundRequest029.Capture(new IntPtr(1), deniedPlatform);
                    try
                    {
                        Assert(await blocked.RaiseAsync(new IntPtr(2), 20) == ForegroundResult029.Denied,
                            "OS 제한을 성공으로 보고하지 않음");

                        var unchangedPlatform = ForegroundFake029.Create(0);
                        // KeepForeground leaves the old window in front even though the calls
                        // report success, so the result must still be Denied; success is judged by
                        // the observed foreground.
                        unchangedPlatform.KeepForeground = true;
                        var notShown = ForegroundRequest029.Capture(new IntPtr(1), unchangedPlatform);
                        try
                        {
                            Assert(await notShown.RaiseAsync(new IntPtr(2), 20) == ForegroundResult029.Denied,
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
                var platform = ForegroundFake029.Create(0);
                platform.Minimized.Add(new IntPtr(2));
                var request = ForegroundRequest029.Capture(new IntPtr(1), platform);
                try
                {
                    // Focus leaves for window 3 and returns to window 1 before the raise; the
                    // request must remember the departure and neither restore nor activate.
                    platform.ChangeForeground(new IntPtr(3));
                    platform.ChangeForeground(new IntPtr(1));
                    Assert(await request.RaiseAsync(new IntPtr(2), 20) == ForegroundResult029.UserMoved,
                        "포커스 이탈 이력 유지");
                    Assert(platform.Restores == 0 && platform.Activations == 0,
                        "이탈 후 창 상태·포커스 불변");

                    var background = ForegroundFake029.Create(0);
                    // When the foreground is already another app at capture time, the request
                    // starts out as UserMoved.
                    background.ChangeForeground(new IntPtr(3));
                    var fromBackground = ForegroundRequest029.Capture(new IntPtr(1), background);
                    try
                    {
                        Assert(await fromBackground.RaiseAsync(new IntPtr(2), 20) == ForegroundResult029.UserMoved,
                            "백그라운드 호출은 강제 활성화하지 않음");

                        var unavailable = ForegroundFake029.Create(0);
                        // When foreground changes cannot be observed, the result is UserMoved with
                        // no activation, so the open itself is not blocked.
                        unavailable.FailObservation = true;
                        var untracked = ForegroundRequest029.Capture(new IntPtr(1), unavailable);
                        try
                        {
                            Assert(await untracked.RaiseAsync(new IntPtr(2), 20) == ForegroundResult029.UserMoved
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
                var own = ForegroundFake029.Create(0);
                var request = ForegroundRequest029.Capture(new IntPtr(1), own);
                try
                {
                    // The target (window 2) coming to the front on its own counts as Presented
                    // with zero activations requested.
                    own.ChangeForeground(new IntPtr(2));
                    Assert(await request.PresentProcessAsync(20) == ForegroundResult029.Presented
                            && own.Activations == 0, "대상 앱의 정상 활성화 허용");
                    // Window 4 stands for a dialog owned by the target document; raising while it
                    // is in front is still reported as Presented.
                    own.ChangeForeground(new IntPtr(4));
                    Assert(await request.RaiseAsync(new IntPtr(2), 20) == ForegroundResult029.Presented,
                        "대상 문서 소유 대화상자도 전면으로 인정");
                    // Process id 0 means the responding process is unknown, so the result is
                    // Unconfirmed, not Presented.
                    Assert(await request.PresentProcessAsync(0) == ForegroundResult029.Unconfirmed,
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
                var platform = ForegroundFake029.Create(owner);
                // RunContinuationsAsynchronously keeps the launcher's continuation from running
                // inline inside TrySetResult on the test's own call stack.
                var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var calls = 0;
                IntPtr captured = IntPtr.Zero;
                Task first = null;
                Task second = null;
                window.ForegroundPlatformOverride029 = platform;
                // The launcher records the call count and the window handle it received, then
                // blocks on release, so both opens below overlap while the first is still pending.
                window.OwnedAssociatedLauncherOverride029 = async (path, hwnd) =>
                {
                    calls++;
                    captured = hwnd;
                    await release.Task;
                    return new AssociatedLaunch029(20);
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
                    window.OwnedAssociatedLauncherOverride029 = null;
                    window.ForegroundPlatformOverride029 = null;
                }
            });

            await Check("느린 연결 앱 응답 중 다른 앱 작업을 시작하면 뒤늦게 포커스를 가져오지 않음", async () =>
            {
                var file = Path.Combine(root, "foreground029-delayed.fixture");
                File.WriteAllText(file, "synthetic fixture");
                var platform = ForegroundFake029.Create(new WindowInteropHelper(window).Handle);
                var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Task open = null;
                window.ForegroundPlatformOverride029 = platform;
                window.OwnedAssociatedLauncherOverride029 = async (path, hwnd) =>
                {
                    await release.Task;
                    return new AssociatedLaunch029(20);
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
                    window.OwnedAssociatedLauncherOverride029 = null;
                    window.ForegroundPlatformOverride029 = null;
                }
            });

            await Check("한글 변환 완료는 이미 표시한 전용 창을 다시 활성화하지 않음", async () =>
            {
                var pdf = Fixture(root, "sample.pdf");
                var hwp = Path.Combine(root, "foreground029-delayed.hwp");
                File.WriteAllText(hwp, "synthetic conversion fixture");
                var entry = services.Files.Entry(hwp);
                var platform = ForegroundFake029.Create(new WindowInteropHelper(window).Handle);
                // The fake's UnknownProcess is set to this test process's id.
                platform.UnknownProcess = (uint)Environment.ProcessId;
                var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Task open = null;
                window.ForegroundPlatformOverride029 = platform;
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
                    window.ForegroundPlatformOverride029 = null;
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
            window.ForegroundPlatformOverride029 = null;
            window.OwnedAssociatedLauncherOverride029 = null;
            window.DocumentPathResolverOverride = null;
            Report(services, "placement");
        }
    }

    private static void AssertPlacement029(Window popup, Window owner, int cascade)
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

    internal static HttpResponseMessage Ai(int status, string code, string type, string message)
    {
        // Any integer becomes the status code, for example 401; the body is JSON of the form
        // {"error":{"code","type","message","param":"model"}}, and the caller owns disposal.
        return new HttpResponseMessage((HttpStatusCode)status)
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                error = new { code, type, message, param = "model" }
            }), Encoding.UTF8, "application/json")
        };
    }

    /// <summary>
    /// The status is always 429 (TooManyRequests) whatever code and type are passed.
    /// </summary>
    internal static async Task<AiRequestException> Error(string code, string type, string message, int? retry = null)
    {
        using var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests)
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                error = new { code, type, message }
            }), Encoding.UTF8, "application/json")
        };
        // A fixed request id header is always present, so error text that shows the id has a known
        // value.
        response.Headers.TryAddWithoutValidation("x-request-id", "req_ui_example_025");
        if (retry.HasValue)
        {
            // retry is sent as a delta in seconds, e.g. 30 gives "Retry-After: 30"; when it is
            // null the header is absent.
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(retry.Value));
        }
        // The exception is built and awaited before the using declaration disposes the response.
        return await AiRequestException.FromResponseAsync(response, "설정된 AI 모델 (모의 오류)", null, default);
    }

    private static FrameworkElement Visual(string id, IEnumerable<FrameworkElement> visuals)
    {
        // Single throws when no element or more than one element has the id.
        return visuals.Single(x => AutomationProperties.GetAutomationId(x) == id);
    }

    internal static Button ApiErrorButton(MainWindow window, string id)
    {
        // Returns the first visible button with the automation id among the preview's descendants,
        // or null.
        return ApiErrorUiDescendants(window.DocumentPreview).OfType<Button>()
            .FirstOrDefault(button => AutomationProperties.GetAutomationId(button) == id && button.IsVisible);
    }

    internal static bool ApiErrorTextShown(MainWindow window, string text)
    {
        // The match is an ordinal, case-sensitive substring test over visible text blocks.
        return ApiErrorUiDescendants(window.DocumentPreview).OfType<TextBlock>()
            .Any(element => element.IsVisible && element.Text.Contains(text, StringComparison.Ordinal));
    }

    private static void ZipText(ZipArchive archive, string name, string body)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.SmallestSize);
        // A fixed timestamp instead of the current time gives the entry the same metadata on every
        // run.
        entry.LastWriteTime = new DateTimeOffset(2026, 11, 13, 12, 0, 0, TimeSpan.Zero);
        // UTF8Encoding(false) writes no byte order mark, so the entry holds exactly the body's
        // UTF-8 bytes; disposing the writer closes the entry stream before another entry can be
        // created.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(body);
    }

    internal static async Task WaitForCommand(Func<bool> condition)
    {
        // Polls every 20 ms up to 250 times, about five seconds, and stops as soon as the
        // condition holds.
        for (var i = 0; i < 250 && !condition(); i++)
        {
            await Task.Delay(20);
        }
        Assert(condition(), "화면 명령 완료 대기");
        await Settle();
    }

    internal static string WriteInDirectory(string directory, string name, string body)
    {
        // Creates the directory first; an existing file with the same name is overwritten.
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, body);
        return path;
    }

    internal static string WriteNested(string folder, string name, string content)
    {
        var path = Path.Combine(folder, name);
        // The parent is taken from the combined path, so name may contain subfolders such as
        // "a/b/c.txt".
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    internal static bool NoCopyLeftovers(string folder)
    {
        // Searches all subfolders for any file or folder whose name begins with .aiexplorer-copy-;
        // returns true only when none exist.
        return !Directory.GetFileSystemEntries(folder, ".aiexplorer-copy-*", SearchOption.AllDirectories).Any();
    }

    internal static string WriteText(string folder, string name, string text)
    {
        // The folder is not created here and must already exist.
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    internal static void PressEditorKey(TextBox editor, Key key)
    {
        // The preview key-down event is raised directly on the editor with the editor's
        // presentation source, bypassing real keyboard input.
        var args = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(editor), Environment.TickCount, key)
        {
            RoutedEvent = Keyboard.PreviewKeyDownEvent
        };
        editor.RaiseEvent(args);
        // Handled must be set by the editor's handler, otherwise the check fails.
        Assert(args.Handled, "이름 편집기가 Enter/Escape 처리");
    }

    internal static void WriteSamplePng(string path, int width, int height, Color color)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Fills the whole image with the colour, then draws a white block starting at 10 % and
            // 15 % of the size, covering 70 % by 55 %; for 100 by 80 that is (10, 12, 70, 44).
            context.DrawRectangle(new SolidColorBrush(color), null, new Rect(0, 0, width, height));
            context.DrawRectangle(Brushes.White, null, new Rect(width * 0.1, height * 0.15, width * 0.7, height * 0.55));
        }
        // Rendered at 96 DPI, so pixel size equals the given width and height.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    internal static string ImageDigest(Image image)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Drawing into a fixed 20 by 20 box makes the digest independent of the source image's
            // size.
            context.DrawImage(image.Source, new Rect(0, 0, 20, 20));
        }
        var snapshot = CaptureService.Snapshot(visual, 20, 20);
        // 20 × 20 pixels at 4 bytes each give 1600 bytes, and a row is 20 × 4 = 80 bytes, so the
        // copy assumes a 4-byte pixel format.
        var pixels = new byte[1600];
        snapshot.CopyPixels(pixels, 80, 0);
        // Equal rendered pixels give an equal uppercase hex SHA-256 string.
        return Convert.ToHexString(SHA256.HashData(pixels));
    }

    private static double CenterInGrid(FrameworkElement element, Visual grid)
    {
        // TransformToAncestor throws when grid is not an ancestor of the element; the result is
        // the vertical center in the grid's coordinates.
        var bounds = element.TransformToAncestor(grid).TransformBounds(new Rect(element.RenderSize));
        return bounds.Top + bounds.Height / 2;
    }

    private sealed partial class OrganizationMock : HttpMessageHandler
    {
        public bool InvalidPath;
    }
}
