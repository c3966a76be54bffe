/*
 * Regression scenarios that drive the real application services and windows and check each result
 * with Assert. File copies are cancelled, tampered with or left with a changed source while they
 * are being verified. Document cache reads and status queries run while the store's private lock
 * is held. A folder index and a foreground paste run at the same time, with progress callbacks
 * blocking each one at a chosen point. The PDF viewer is checked for wheel and keyboard page
 * moves, and the archive icons and API error dialog are checked and saved as screenshots. Each
 * scenario removes its own Progress handlers in finally, so later scenarios do not inherit them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>v0.2.28.1 회귀: 검증 단계의 취소가 합성 임시 파일을 최종 위치에 공개하지 않는다.</summary>
    internal static async Task VerifyCanceledOperationNeverPublishesAsync(AppServices app)
    {
        // A 1 MiB source gives the copy real content to verify, so the verify progress events fire
        // before the result is published.
        string file = WriteInDirectory(Temp("중단원본"), "data.txt", new string('x', 1024 * 1024));
        string dst = Temp("중단결과");
        using var cancellation = new CancellationTokenSource();
        // Cancels the token on the first verify event, so cancellation lands after the data is
        // written but before the file is moved into place.
        var observe = new Action<JobProgress>(p => { if (p.Type == "verify") cancellation.Cancel(); });
        app.Files.Progress += observe; bool stopped = false;
        try { await app.Files.ExecuteAsync("copy", new[] { file }, dst, "keep", cancellation.Token); }
        catch (OperationCanceledException) { stopped = true; }
        finally { app.Files.Progress -= observe; }
        // An empty destination shows that the temporary file was removed and nothing was
        // published, while the source is left untouched.
        Assert(stopped && File.Exists(file) && Directory.GetFileSystemEntries(dst).Length == 0, "확인 단계 취소·원본 보존·임시파일 제거");
        int changed = 0;
        // Interlocked.Exchange lets only the first verify event overwrite the file named in
        // p.Current, so the retry inside the same job sees one tampering, not one per event.
        var tamper = new Action<JobProgress>(p => { if (p.Type == "verify" && Interlocked.Exchange(ref changed, 1) == 0) File.WriteAllText(p.Current, "변조된 합성 임시 파일"); });
        app.Files.Progress += tamper;
        bool rejected = false;
        try { await app.Files.ExecuteAsync("copy", new[] { file }, dst, "keep"); }
        catch (IOException) { rejected = true; }
        finally { app.Files.Progress -= tamper; }
        // The copy must fail with IOException, and the destination must still be empty after the
        // mismatch is found.
        Assert(rejected && Directory.GetFileSystemEntries(dst).Length == 0 && File.Exists(file), "잘못된 대상은 공개하지 않고 정리");

        int sourceChanged = 0;
        // Changes the source instead of the temporary target, once, while verification is running.
        // The job must notice that the source no longer matches what was copied.
        var mutateSource = new Action<JobProgress>(p => { if (p.Type == "verify" && Interlocked.Exchange(ref sourceChanged, 1) == 0) File.WriteAllText(file, "사용자가 검증 중 변경한 합성 원본"); });
        app.Files.Progress += mutateSource;
        bool sourceProtected = false;
        try { await app.Files.ExecuteAsync("copy", new[] { file }, dst, "keep"); }
        catch (IOException) { sourceProtected = true; }
        finally { app.Files.Progress -= mutateSource; }
        // The user's edit to the source must survive, and no result may be published.
        Assert(sourceProtected && File.ReadAllText(file).Contains("검증 중 변경") && Directory.GetFileSystemEntries(dst).Length == 0, "최종 검증 중 바뀐 원본은 보존하고 결과 공개 중단");
        // A plain copy to the same destination must now succeed, which proves the earlier failures
        // left nothing behind that blocks this path.
        await app.Files.ExecuteAsync("copy", new[] { file }, dst, "keep");
        Assert(File.ReadAllText(Path.Combine(dst, "data.txt")) == File.ReadAllText(file), "실패·취소 후 같은 경로 재시도");
    }

    /// <summary>v0.2.28.2 긴급 회귀: 폴더 상세창의 문서 캐시 읽기가 진행 중인 쓰기 작업에 막히지 않는다.</summary>
    internal static async Task VerifyFileMetadataUsesNormalStateAsync(AppServices app)
    {
        // Reads the store's private lock object through reflection so the test can hold it and
        // stand in for a long write in progress.
        object gate = typeof(Store).GetField("gate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(app.Store)!;
        var entered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var release = new ManualResetEventSlim();
        // Holds the lock on a pool thread until release is set, or throws after 10 seconds so a
        // stuck test cannot hold it forever.
        var holder = Task.Run(() => { lock (gate) { entered.TrySetResult(true); if (!release.Wait(10000)) throw new TimeoutException("test gate"); } });
        var document = new DocumentData { Path = Path.Combine(Temp("색인DB"), "cache.txt"), Fingerprint = "synthetic", Status = "ready", Segments = new() { new Segment { Text = "독립 검색 데이터" } } };
        try
        {
            // Waits until the lock is really held, so the following reads are proven to run while
            // it is taken.
            await entered.Task.WaitAsync(TimeSpan.FromSeconds(3));
            // Save, cached read and status query must all finish within 3 seconds while the lock
            // is held. Otherwise WaitAsync times out and the scenario fails.
            await Task.Run(() =>
            {
                app.Store.SaveDocument(document);
                var cached = app.Store.CachedDocument(document.Path);
                Assert(cached?.Segments.Single().Text == "독립 검색 데이터", "독립 연결 읽기/쓰기");
                Assert(app.Store.DocumentStatuses(Path.GetDirectoryName(document.Path)!).Any(d => d.Item1 == document.Path), "메타데이터 gate 대기 없는 상태 조회");
            }).WaitAsync(TimeSpan.FromSeconds(3));
        }
        finally { release.Set(); await holder; }

        string bad = Path.Combine(Path.GetDirectoryName(document.Path)!, "status-only.txt");
        // Writes a row directly with an unparsable segment payload and a failed status. The status
        // query must still return it, which it can only do without deserializing the body.
        app.Store.Execute("INSERT OR REPLACE INTO docs VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)", bad, "status-only.txt", "fixture", "body", "invalid-segment-json", "failed", "합성 오류");
        // The sibling folder shares the test folder's path as a prefix. The folder-boundary match
        // must exclude its file.
        string unrelated = Path.GetDirectoryName(document.Path)! + "-other";
        app.Store.SaveDocument(new DocumentData { Path = Path.Combine(unrelated, "other.txt"), Status = "ready" });
        var statuses = app.Store.DocumentStatuses(Path.GetDirectoryName(document.Path)!);
        // Two rows are expected: the saved cache.txt and the raw status-only.txt, with the error
        // text in the third tuple item. The "-other" sibling's file must not be counted.
        Assert(statuses.Count == 2 && statuses.Any(d => d.Item1 == bad && d.Item3 == "합성 오류"), "본문 JSON 역직렬화 없이 경계 포함 폴더만 상태 조회");
        app.Store.RemoveDocument(bad);
    }

    /// <summary>v0.2.28.2 긴급 회귀: 큰 백그라운드 색인 중에도 복사·붙여넣기가 완료되고 팝업이 즉시 닫힌다.</summary>
    internal static async Task VerifyBackgroundIndexingDoesNotBlockForegroundFilesAsync(AppServices app, MainWindow w)
    {
        string index = Temp("계속진행색인"); WriteInDirectory(index, "index.txt", "진행 중인 합성 색인");
        string source = WriteInDirectory(Temp("동시복사원본"), "copy.txt", "즉시 완료할 파일");
        string destination = Temp("현재열린대상");
        // Opens the destination in the primary pane so the later check can see the pasted file
        // appear in that pane's list.
        await w.NavigateAsync(destination, w.PrimaryPane, true, true);
        using var indexRelease = new ManualResetEventSlim();
        using var copyRelease = new ManualResetEventSlim();
        var indexEntered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var copyEntered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Parks the indexing job inside its progress callback for the one index file, keeping
        // indexing running for the whole scenario, for at most 15 seconds.
        var indexObserve = new Action<JobProgress>(p => { if (p.Current == Path.Combine(index, "index.txt")) { indexEntered.TrySetResult(true); if (!indexRelease.Wait(15000)) throw new TimeoutException("index gate"); } });
        // Parks the copy at its final progress report, Done 1 of Total 1 for the destination file,
        // so the test can look at the UI while the job is still open.
        var copyObserve = new Action<JobProgress>(p => { if (p.Type == "copy" && p.Total == 1 && p.Done == 1 && p.Current == Path.Combine(destination, "copy.txt")) { copyEntered.TrySetResult(true); if (!copyRelease.Wait(10000)) throw new TimeoutException("copy gate"); } });
        app.Documents.Progress += indexObserve; app.Files.Progress += copyObserve;
        Task<JobProgress>? indexing = null; Task? paste = null;
        try
        {
            // Indexing and paste start without being awaited here. Both tasks are awaited in
            // finally after their gates are released.
            indexing = w.StartFolderIndexAsync(new IndexFolderDefinition { Path = index, Recursive = false }, false);
            await indexEntered.Task.WaitAsync(TimeSpan.FromSeconds(4));
            paste = w.PasteAsync(new[] { source }, destination, false);
            await copyEntered.Task.WaitAsync(TimeSpan.FromSeconds(4));
            // Pauses for about half a second before looking up the copy progress window.
            await Task.Delay(550);
            // Single requires exactly one unfinished copy window owned by the main window while
            // the copy is parked.
            var popup = Application.Current.Windows.OfType<TaskProgressWindow>().Single(v => ReferenceEquals(v.Owner, w) && v.Title.StartsWith("복사") && !v.Completed);
            int heartbeat = 0;
            // Runs a counter increment at Input priority. It finishes only if the dispatcher is
            // free while the copy callback is blocked.
            await w.Dispatcher.InvokeAsync(() => heartbeat++, DispatcherPriority.Input);
            Assert(heartbeat == 1 && File.ReadAllText(Path.Combine(destination, "copy.txt")) == File.ReadAllText(source), "최종 파일 공개·화면 입력 응답");
            copyRelease.Set();
            await paste.WaitAsync(TimeSpan.FromSeconds(3));
            // After the copy is released, the paste must finish and its popup must close, while
            // indexing is still blocked and unfinished.
            Assert(w.IsIndexing && !indexing.IsCompleted && w.RunningJobs == 0 && popup.Completed && !popup.IsVisible, "색인을 기다리지 않고 복사 작업·팝업 종료");
            Assert(w.PrimaryPane.Entries.Any(e => e.Path == Path.Combine(destination, "copy.txt")), "현재 대상 목록 갱신");

            string cutSource = WriteInDirectory(Temp("동시잘라내기원본"), "move.txt", "이동 즉시 완료");
            await FileClipboard.WriteAsync(new[] { cutSource }, true, null);
            w.PrimaryPane.GridView.Focus();
            // Sends the clipboard cut through the real Paste command on the focused grid, not
            // through PasteAsync directly.
            ApplicationCommands.Paste.Execute(null, w.PrimaryPane.GridView);
            // Polls up to 150 times at 20 ms, about 3 seconds, until the moved file exists and no
            // jobs are running.
            for (int i = 0; i < 150 && (!File.Exists(Path.Combine(destination, "move.txt")) || w.RunningJobs != 0); i++) await Task.Delay(20);
            Assert(File.Exists(Path.Combine(destination, "move.txt")) && !File.Exists(cutSource) && w.RunningJobs == 0 && w.IsIndexing && !indexing.IsCompleted, "잘라내기/붙여넣기도 색인 종료 없이 완료");
        }
        finally
        {
            // Releases both gates before removing handlers, so the awaited tasks below cannot stay
            // blocked until their timeouts.
            copyRelease.Set(); indexRelease.Set(); app.Documents.Progress -= indexObserve; app.Files.Progress -= copyObserve;
            if (paste != null) await paste;
            if (indexing != null) await indexing;
        }
    }

    /// <summary>
    /// Renders, then lets pending UI work settle, so page and offset checks see the finished
    /// layout.
    /// </summary>
    static async Task RenderSettledAsync(NativePdfView view)
    {
        await view.RenderAsync();
        await Settle();
    }

    static async Task ScrollBottomAsync(NativePdfView view)
    {
        view.PageScrollForTests.ScrollToBottom();
        await Settle();
    }

    static async Task ScrollTopAsync(NativePdfView view)
    {
        view.PageScrollForTests.ScrollToTop();
        await Settle();
    }

    /// <summary>v0.2.28.2 회귀: PDF 페이지 안의 스크롤과 경계에서의 휠 페이지 전환을 검증한다.</summary>
    internal static async Task VerifyPdfWheelNavigationAndRenderAsync(NativePdfView view, string file)
    {
        // The second and third view-state values are zoom and rotation, which is what the checks
        // of State.Zoom and State.Rotation read. A 0.75 zoom makes the page taller than the
        // viewport.
        await view.LoadAsync(file, new PdfViewState(1, 0.75, 0, "", false));
        await RenderSettledAsync(view);
        var scroll = view.PageScrollForTests;
        Assert(scroll.ScrollableHeight > 100, "확대 페이지 안에 세로 스크롤 범위");
        scroll.ScrollToVerticalOffset(scroll.ScrollableHeight / 2);
        await Settle();
        // In the middle of the page the wheel must return false and leave the page alone, so the
        // viewer scrolls inside the page.
        Assert(!view.TryWheelPage(-120, ModifierKeys.None) && view.PageNumber == 1, "페이지 중간에서는 내부 스크롤 유지");
        await ScrollBottomAsync(view);
        // A real preview wheel event on the page scroller proves the handler is connected, not
        // only the TryWheelPage method.
        var args = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120) { RoutedEvent = Mouse.PreviewMouseWheelEvent };
        scroll.RaiseEvent(args);
        Assert(args.Handled, "페이지 viewport의 실제 휠 연결");
        view.TryWheelPage(-120, ModifierKeys.None);
        await RenderSettledAsync(view);
        // Page 2 is required after both the routed event and the direct call, so at the bottom
        // edge the wheel moves exactly one page. The new page starts at the top.
        Assert(view.PageNumber == 2 && scroll.VerticalOffset < 1, "한 번 전환·다음 쪽 맨 위 정렬");
        await ScrollTopAsync(view);
        Assert(view.TryWheelPage(120, ModifierKeys.None), "위쪽 경계 이전 쪽");
        await RenderSettledAsync(view);
        // Moving back from the top edge lands at the bottom of the previous page, with the offset
        // within 1 of ScrollableHeight.
        Assert(view.PageNumber == 1 && Math.Abs(scroll.VerticalOffset - scroll.ScrollableHeight) < 1, "이전 쪽 맨 아래 정렬");
    }

    /// <summary>두 쪽 보기에서 휠 입력이 spread 단위로 이동하고 문서 범위를 넘지 않는다.</summary>
    internal static async Task VerifyPdfSpreadWheelNavigationAsync(NativePdfView view)
    {
        // The final true turns on two-page spreads, which the check of VisiblePageCount == 2
        // confirms.
        view.Apply(new PdfViewState(1, -2, 0, "", true));
        await RenderSettledAsync(view); await ScrollBottomAsync(view);
        Assert(view.VisiblePageCount == 2, "첫 두 쪽");
        view.TryWheelPage(-60, ModifierKeys.None);
        // A single -60 delta is below one notch and must not turn the page. The second -60 adds up
        // to a full step.
        Assert(view.PageNumber == 1, "작은 휠 입력 누적");
        view.TryWheelPage(-60, ModifierKeys.None);
        await RenderSettledAsync(view);
        Assert(view.PageNumber == 3 && view.VisiblePageCount == 2, "두 쪽씩 다음 spread");
        await ScrollBottomAsync(view); view.TryWheelPage(-120, ModifierKeys.None); await RenderSettledAsync(view);
        // With five pages the spreads are 1–2, 3–4 and 5, so the last spread shows one page.
        Assert(view.PageNumber == 5 && view.VisiblePageCount == 1, "홀수 마지막 한 쪽");
        await ScrollBottomAsync(view);
        // At the last page, a further wheel at the bottom keeps page 5.
        view.TryWheelPage(-120, ModifierKeys.None); Assert(view.PageNumber == 5, "마지막 쪽 넘어가지 않음");
        await ScrollTopAsync(view); view.TryWheelPage(120, ModifierKeys.None); await RenderSettledAsync(view);
        Assert(view.PageNumber == 3, "이전 spread");
        // The first upward step goes from spread 3 to spread 1. The next one at the top must stay
        // at page 1.
        await ScrollTopAsync(view); view.TryWheelPage(120, ModifierKeys.None); await RenderSettledAsync(view);
        await ScrollTopAsync(view); view.TryWheelPage(120, ModifierKeys.None);
        Assert(view.PageNumber == 1, "첫 쪽 범위 보호");
    }

    /// <summary>수정키 휠을 무시하고 배율·회전을 유지하며 전체 화면에도 같은 전환을 적용한다.</summary>
    internal static async Task VerifyPdfWheelKeepsViewStateAsync(NativePdfView view, string file, MainWindow w)
    {
        view.Apply(new PdfViewState(1, 2, 1, "", false)); await RenderSettledAsync(view); await ScrollBottomAsync(view);
        // Control and Shift wheels must be refused and the page left unchanged, leaving those
        // gestures to other handlers.
        Assert(!view.TryWheelPage(-120, ModifierKeys.Control) && !view.TryWheelPage(-120, ModifierKeys.Shift) && view.PageNumber == 1, "수정키 휠 동작 침범 없음");
        view.TryWheelPage(-120, ModifierKeys.None); await RenderSettledAsync(view); Assert(view.PageNumber == 2 && view.State.Zoom == 2 && view.State.Rotation == 1, "배율·회전 유지");
        // Starts another page move without awaiting its render, then clears and loads the file
        // again. The unfinished render must not move the new document.
        await ScrollBottomAsync(view); view.TryWheelPage(-120, ModifierKeys.None);
        view.Clear(); await view.LoadAsync(file, new PdfViewState(1, -2, 0, "", false)); await RenderSettledAsync(view);
        Assert(view.PageNumber == 1 && view.PageScrollForTests.VerticalOffset < 1, "이전 렌더 결과가 새 문서 위치를 변경하지 않음");

        // A viewer window opened with true is expected to be borderless fullscreen, which the
        // WindowStyle.None check confirms. The same bottom-edge wheel must turn to page 2 there.
        var fullscreen = new PdfWindow(file, "전체 화면 스크롤", new PdfViewState(1, -2, 0, "", false), true) { Owner = w };
        try
        {
            fullscreen.Show();
            Assert(await fullscreen.WhenReady.WaitAsync(TimeSpan.FromSeconds(10)), "전체 화면 문서 로드");
            await Settle();
            await fullscreen.Viewer.RenderAsync();
            fullscreen.Viewer.PageScrollForTests.ScrollToBottom();
            await Settle();
            fullscreen.Viewer.TryWheelPage(-120, ModifierKeys.None);
            await fullscreen.Viewer.RenderAsync();
            Assert(fullscreen.WindowStyle == WindowStyle.None && fullscreen.Viewer.PageNumber == 2, "전체 화면에도 같은 페이지 전환 적용");
        }
        finally { fullscreen.Close(); }
    }

    /// <summary>v0.2.28.2 요구사항: 키보드 페이지 이동과 비탐색 키 보호를 검증한다.</summary>
    internal static async Task VerifyPdfKeyboardPageNavigationAsync(NativePdfView view)
    {
        view.Apply(new PdfViewState(1, 0.75, 0, "", false));
        await RenderSettledAsync(view);
        Assert(view.NavigateKey(Key.Right), "오른쪽 키 처리");
        await RenderSettledAsync(view);
        Assert(view.PageNumber == 2, "다음 페이지");
        Assert(view.NavigateKey(Key.PageDown), "PageDown 처리");
        await RenderSettledAsync(view);
        Assert(view.PageNumber == 3, "페이지 단위 이동");
        view.NavigateKey(Key.PageUp);
        await RenderSettledAsync(view);
        Assert(view.PageNumber == 2, "PageUp 이전 페이지");
        view.NavigateKey(Key.End);
        await RenderSettledAsync(view);
        Assert(view.PageNumber == 5, "마지막 페이지");
        view.NavigateKey(Key.Home);
        await RenderSettledAsync(view);
        Assert(view.PageNumber == 1, "첫 페이지");
        // Keys unrelated to navigation must return false so other handlers still receive them.
        Assert(!view.NavigateKey(Key.A), "문서 탐색과 무관한 키 유지");
    }

    /// <summary>v0.2.28.2 요구사항: 압축·해제 벡터 아이콘과 우클릭 메뉴 아이콘을 검증하고 화면을 저장한다.</summary>
    internal static async Task VerifyIntegratedArchiveIconsAsync(AppServices app, MainWindow w, Window window)
    {
        var compress = ToolbarIconFactory.Create("compress");
        var extract = ToolbarIconFactory.Create("extract");
        // Both icons must be frozen DrawingImages, and the compress drawing must fit in about 20
        // px with 0.2 px of tolerance.
        Assert(compress.Source is DrawingImage { IsFrozen: true } a && extract.Source is DrawingImage { IsFrozen: true } && a.Drawing.Bounds.Width <= 20.2 && a.Drawing.Bounds.Height <= 20.2, "20px에서 잘리지 않는 벡터 아이콘");
        var m1 = new MenuItem { Header = "압축하기..." };
        var m2 = new MenuItem { Header = "압축 풀기..." };
        // Decorate picks the icon from the menu text. The Image Tag records which icon was chosen.
        PopupPresentation.Decorate(m1, "압축하기..."); PopupPresentation.Decorate(m2, "압축 풀기...");
        Assert(m1.Icon is Image c1 && c1.Tag?.ToString() == "compress" && m2.Icon is Image c2 && c2.Tag?.ToString() == "extract", "우클릭에도 같은 압축·해제 아이콘");
        await Settle();
        var captures = Path.Combine(app.DataRoot, "screenshots"); Directory.CreateDirectory(captures);
        // Both screenshots go to the screenshots folder under the data root, which is created
        // first if it is missing.
        CaptureService.Save(CaptureService.Snapshot(w, (int)w.ActualWidth, (int)w.ActualHeight), captures, "archive-icons027", "png");
        CaptureService.Save(CaptureService.Snapshot(window, (int)window.ActualWidth, (int)window.ActualHeight), captures, "pdf-wheel027", "png");
    }

    /// <summary>v0.2.29: API 오류 대화상자에 기술 정보를 복사·선택할 수 있고 버튼이 겹치지 않는다.</summary>
    static async Task ApiErrorDialogScenarioAsync(AppServices app, MainWindow w, AiRequestException error, string screenshot)
    {
        int settingsOpened = 0;
        // Both dialog callbacks add to one counter, so a single zero check covers both actions.
        var dialog = AiErrorDialog.CreateWindow(w, error, () => settingsOpened++, () => settingsOpened++);
        dialog.Width = 650;
        try
        {
            dialog.Show();
            await Settle();
            Assert(ReferenceEquals(dialog.Owner, w) && dialog.IsVisible && !dialog.ShowInTaskbar, "현재 작업창 소유 오류 대화상자");
            // Single expects exactly one expander in the dialog's visual tree. It is expanded
            // before its text box can be found and checked.
            var expander = ArchiveVisuals(dialog).OfType<Expander>().Single();
            expander.IsExpanded = true;
            await Settle();
            var txt = ArchiveVisuals(expander).OfType<TextBox>().Single();
            Assert(txt.IsReadOnly && txt.IsVisible && txt.Text == error.Details && txt.TextWrapping == TextWrapping.Wrap, "진단 세부정보를 읽고 선택할 수 있음");
            // Selects up to 20 characters, or fewer for shorter text, to show that read-only text
            // can still be selected.
            txt.Select(0, Math.Min(20, txt.Text.Length));
            Assert(txt.SelectionLength > 0, "읽기 전용 진단 텍스트 선택 가능");
            Assert(txt.Text.Contains("req_ui_example_025") && txt.Text.Contains(error.ErrorCode) && txt.Text.Contains(error.Model), "요청 ID·오류 코드·모델 표시");
            var buttons = ArchiveVisuals(dialog).OfType<Button>().Where(b => b.Content is string).ToArray();
            Assert(buttons.Any(b => b.Content?.ToString() == "진단 정보 복사") && buttons.Any(b => b.Content?.ToString() == "닫기"), "복사와 닫기 동작 찾기 쉬움");
            // Checks every pair of string-content buttons in dialog coordinates. Three buttons,
            // for example, give three pairs.
            for (int i = 0; i < buttons.Length; i++)
                for (int j = i + 1; j < buttons.Length; j++)
                {
                    var one = buttons[i].TransformToAncestor(dialog).TransformBounds(new Rect(buttons[i].RenderSize));
                    var two = buttons[j].TransformToAncestor(dialog).TransformBounds(new Rect(buttons[j].RenderSize));
                    Assert(!one.IntersectsWith(two), "오류창 하단 버튼 겹침 없음");
                }
            Assert(settingsOpened == 0, "설정·키 관리·외부 API 동작을 자동 실행하지 않음");
            var screenshots = Path.Combine(app.DataRoot, "screenshots"); Directory.CreateDirectory(screenshots);
            // Captures the dialog by its native window handle rather than by rendering the visual.
            CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(dialog).Handle), screenshots, screenshot, "png");
        }
        finally { dialog.Close(); }
    }

    /// <summary>한도 초과 오류는 결제·한도 확인 링크를 보이고 즉시 재요청을 막는다.</summary>
    internal static async Task VerifyApiErrorDialogQuotaAsync(AppServices app, MainWindow w)
    {
        var quota = await Error("insufficient_quota", "insufficient_quota", "You exceeded your current quota, please check your plan and billing details.");
        await ApiErrorDialogScenarioAsync(app, w, quota, "");
        // A quota error must offer two help links and must not allow an immediate retry.
        Assert(!quota.CanRetry && quota.HelpLinks.Count == 2, "결제·한도 확인 링크와 즉시 재요청 금지 안내");
    }

    /// <summary>일시 요청 제한 오류는 서버가 알려준 대기 시간을 보이고 재시도를 허용한다.</summary>
    internal static async Task VerifyApiErrorDialogRateLimitAsync(AppServices app, MainWindow w)
    {
        var rate = await Error("rate_limit_exceeded", "rate_limit_error", "Rate limit reached for requests per minute.", 45);
        await ApiErrorDialogScenarioAsync(app, w, rate, "");
        // The 45 passed here must appear in the next-action text, and a rate limit must still
        // allow retry.
        Assert(rate.NextAction.Contains("45") && rate.CanRetry, "일시 제한은 서버 대기 시간 표시");
    }
}
