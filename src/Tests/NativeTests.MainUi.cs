/*
 * Drives the running main window and shared services through scripted scenarios. Each scenario is
 * wrapped in Check with Assert conditions, and a named report is written in a finally block, so it
 * is produced even when a scenario throws. Each public Run method clears the shared results, waits
 * for or configures the window, builds fixtures under a work folder, then runs its checks in a
 * fixed order. Later checks rely on the folders, files, selections and split state left by earlier
 * ones. Several checks use reflection to reach private fields and methods, either to force
 * generation values or to read pane state. Screenshots go to a screenshots folder under the data
 * root.
 */
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// Runs the broad UI pass in one fixed sequence: onboarding dialog, caption hit-testing and
    /// tabs, file list and favorites, PDF and HWP previews, split copy with undo, content search,
    /// the summary panel and capture. It then runs the update suites, which reuse the same root and
    /// screenshot folder. The report named ui is written in finally, even if a check or the final
    /// error assertion throws.
    /// </summary>
    public static async Task RunUiAsync(MainWindow w, AppServices s)
    {
        // Clears the entries left by any earlier run in this process before this pass adds its
        // own.
        results.Clear();
        // Switches test mode on and fixes the window at 1420 by 880, so window captures have a
        // stable size; the capture check later snapshots at exactly this size.
        w.Testing = true;
        w.Width = 1420;
        w.Height = 880;
        // Every fixture file and folder in this pass is created under this one work root, and the
        // later update suites receive the same root.
        var root = Work(s);
        var art = Path.Combine(s.DataRoot, "screenshots");
        Directory.CreateDirectory(art);
        try
        {
            // Opens the API setup dialog by hand and skips it. After Skip, no credentials may be
            // configured, and the stored onboarded flag, which defaults to false when absent, must
            // read true.
            await Check("첫 실행 API 등록 건너뛰기 · 네이티브 대화상자", async () =>
            {
                await Settle();
                var dialog = new ApiSetupDialog(w, s);
                dialog.Show();
                await Settle();
                Assert(dialog.KeyBox != null, "암호 입력");
                CaptureService.Save(CaptureService.Snapshot(dialog, (int)dialog.ActualWidth, (int)dialog.ActualHeight), art, "01-사용자별키등록", "png");
                dialog.Skip();
                Assert(!s.Credentials.IsConfigured && s.Store.Get("onboarded", false), "건너뛰기");
            });

            await Check("창 이동 영역·드라이브 루트 탭 위치 표시·아이콘 도움말", async () =>
            {
                await Settle();
                // Picks the horizontal centre of the window, 20 pixels below its top edge, and
                // converts it to screen coordinates, because the hit-test message works in screen
                // space.
                var point = w.PointToScreen(new Point(w.ActualWidth / 2, 20));
                // Packs the point the way Win32 expects, with Y in the high word and X masked to
                // the low word. For a screen point (700, 20) this yields (20 << 16) | 700 =
                // 1311420.
                var lparam = new IntPtr(((int)point.Y << 16) | ((int)point.X & 0xffff));
                // Sends WM_NCHITTEST (0x84) straight to the window handle; a return of 2 is
                // HTCAPTION, meaning the empty top strip drags the window like a title bar.
                var hit = SendMessage(new WindowInteropHelper(w).Handle, 0x84, IntPtr.Zero, lparam).ToInt32();
                Assert(hit is 2, "상단 빈 공간을 Windows 창 이동 영역으로 인식: " + hit);
                // Takes the drive root of the work folder, such as C:\. drive[..2] takes the
                // letter and colon, for example C:, which must appear both in the tab title and in
                // a TextBlock inside the selected tab header.
                var drive = Path.GetPathRoot(root)!;
                await w.NavigateAsync(drive, null, true, true);
                await Settle();
                Assert(!string.IsNullOrWhiteSpace(w.CurrentTabTitle) && w.CurrentTabTitle.Contains(drive[..2]), "드라이브 위치 탭 표시");
                // Reads the header of the selected FolderTabs item. A header that is not a Panel
                // makes panel null, which fails the assertion that looks for a matching TextBlock
                // child.
                var selected = ((TabItem)((System.Windows.Controls.TabControl)w.FindName("FolderTabs")).SelectedItem).Header;
                var panel = selected as Panel;
                Assert(panel is not null && panel.Children.OfType<TextBlock>().Any(t => t.Text.Contains(drive[..2])), "실제 탭 글자 표시");
                Assert(((System.Windows.Controls.Button)w.FindName("CaptureButton")).ToolTip != null, "아이콘 풍선 도움말");
                // Returns to the work root so the following checks start from it.
                await w.NavigateAsync(root, null, true, true);
            });

            await Check("Windows 탐색기형 화면·파일 선택·태그·파일 즐겨찾기", async () =>
            {
                // Builds the fixture folder: one subfolder, four text files sharing the two-line
                // body that the search check later matches, and PDF, HWP and HWPX samples, giving
                // the eight entries the list assertion needs.
                Directory.CreateDirectory(Path.Combine(root, "설계자료"));
                foreach (var name in new[] { "회의록_20261113.txt", "요구사항_v1.txt", "요구사항_v2.txt", "검토의견.md" })
                    File.WriteAllText(Path.Combine(root, name), "차세대 PLM 설계 변경 회의\n출시일은 12월 4일입니다.");
                Fixture(root, "sample.pdf");
                Fixture(root, "sample.hwp");
                Fixture(root, "sample.hwpx");
                await w.NavigateAsync(root, null, true, true);
                await Settle();
                Assert(w.PrimaryPane.Entries.Count >= 8, "파일 목록");
                // Favoriting acts on the current selection, so the meeting-notes file is selected
                // first; the saved favorites list is then read back from the file service.
                await w.SelectPathAsync(Path.Combine(root, "회의록_20261113.txt"), null);
                await w.ToggleFavoriteAsync();
                await Settle();
                Assert(s.Files.SavedEntries("favorites").Any(e => e.Path.EndsWith("회의록_20261113.txt")), "즐겨찾기 동작");
                CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(w).Handle), art, "02-탐색기기본화면", "png");
            });

            await Check("PDF 미리보기·본문 찾기·회전·전체 화면", async () =>
            {
                await w.SelectPathAsync(Path.Combine(root, "sample.pdf"), null);
                await Settle();
                // The preview of the selected PDF must have rendered before any find or page
                // changes are applied.
                Assert(w.DocumentPreview.PdfView.IsRendered, "PDF 이미지 표시");
                await w.DocumentPreview.PdfView.FindAsync("Explorer", false);
                // Applies a view state directly; only the first field is asserted afterwards, as
                // page number 2.
                w.DocumentPreview.PdfView.Apply(new PdfViewState(2, 0.8, 1, "", false));
                await Settle();
                Assert(w.DocumentPreview.PdfView.PageNumber == 2, "페이지 전환");
                // Returns to page 1 with -1 in the zoom slot, the same value SetZoom(-1) uses
                // below, then re-renders before the screenshot.
                w.DocumentPreview.PdfView.Apply(new PdfViewState(1, -1, 0, "", false));
                await w.DocumentPreview.PdfView.RenderAsync();
                await Settle();
                CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(w).Handle), art, "03-PDF미리보기", "png");
                // Selecting the 75% entry in the zoom list must bring the actual zoom within one
                // point of 75, and the combo text must keep its percent sign.
                w.DocumentPreview.PdfView.ZoomChoices.SelectedItem = "75%";
                await w.DocumentPreview.PdfView.RenderAsync();
                Assert(Math.Abs(w.DocumentPreview.PdfView.ZoomPercent - 75) < 1 && w.DocumentPreview.PdfView.ZoomChoices.Text.Contains('%'), "배율 목록 75% 선택");
                // Two-page mode with zoom -1 must show exactly two pages, and the full-screen
                // viewer opened next must inherit that two-page state.
                w.DocumentPreview.PdfView.SetTwoPageMode(true);
                w.DocumentPreview.PdfView.SetZoom(-1);
                await w.DocumentPreview.PdfView.RenderAsync();
                await Settle();
                Assert(w.DocumentPreview.PdfView.VisiblePageCount == 2, "두 페이지 미리보기");
                CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(w).Handle), art, "09-PDF두페이지-배율목록", "png");
                w.DocumentPreview.OpenViewer(true);
                await Settle();
                // Takes the most recently opened PdfWindow, which OpenViewer(true) has just
                // created; it must be borderless (WindowStyle.None) to count as full screen.
                var viewer = Application.Current.Windows.OfType<PdfWindow>().Last();
                Assert(viewer.WindowStyle == WindowStyle.None, "전체 화면");
                Assert(viewer.Viewer.State.TwoPages && viewer.Viewer.VisiblePageCount == 2, "두 페이지 상태 확대 보기 유지");
                // Pauses a fixed 400 ms before the snapshot, then closes the viewer so later
                // checks don't find it open.
                await Task.Delay(400);
                CaptureService.Save(CaptureService.Snapshot(viewer, (int)viewer.ActualWidth, (int)viewer.ActualHeight), art, "04-PDF전체화면", "png");
                viewer.Close();
            });

            await Check("한글 rHWP 미리보기·빠른 선택 변경", async () =>
            {
                // There is no Settle here, so the HWP preview must already be rendered when
                // SelectPathAsync completes; it is shown through the same PdfView as PDFs.
                await w.SelectPathAsync(Path.Combine(root, "sample.hwp"), null);
                Assert(w.DocumentPreview.PdfView.IsRendered, "HWP 미리보기");
                CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(w).Handle), art, "05-rHWP미리보기", "png");
                // Starts two selections without awaiting the first, so they overlap. Whatever
                // order they finish in, the preview must end on the later request, the markdown
                // file.
                var first = w.SelectPathAsync(Path.Combine(root, "sample.pdf"), null);
                var second = w.SelectPathAsync(Path.Combine(root, "검토의견.md"), null);
                await Task.WhenAll(first, second);
                Assert(w.DocumentPreview.Current?.Name == "검토의견.md", "마지막 선택 유지");
            });

            await Check("좌우 분할·복사·작업 되돌리기", async () =>
            {
                // Turns on split view, points the secondary pane at a new empty folder and the
                // primary pane back at the root, then pastes the meeting notes into the right
                // folder, where the file must appear.
                w.SetSplit(true, false);
                var target = Path.Combine(root, "오른쪽폴더");
                Directory.CreateDirectory(target);
                await w.NavigateAsync(target, w.SecondaryPane, false, false);
                await w.NavigateAsync(root, w.PrimaryPane, true, true);
                await w.SelectPathAsync(Path.Combine(root, "회의록_20261113.txt"), null);
                await w.PasteAsync([Path.Combine(root, "회의록_20261113.txt")], target, false);
                Assert(File.Exists(Path.Combine(target, "회의록_20261113.txt")), "좌우 복사");
                await Settle();
                CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(w).Handle), art, "06-좌우폴더보기", "png");
                // Undoing the last operation must remove the copied file from the target; split
                // view is then turned off again for the checks that follow.
                await w.UndoLastAsync();
                Assert(!File.Exists(Path.Combine(target, "회의록_20261113.txt")), "복사 되돌림");
                w.SetSplit(false, true);
            });

            await Check("본문 검색 결과·원문 위치·반복 검색", async () =>
            {
                await w.NavigateAsync(root, null, true, true);
                // Indexes the root before searching, because the query is matched against file
                // contents. The query needs both terms, which all four text fixtures contain,
                // hence at least four entries carrying a Hit.
                await w.IndexAsync();
                w.SetSearchQuery("차세대 AND PLM");
                await w.SearchAsync();
                Assert(w.PrimaryPane.Entries.Count >= 4 && w.PrimaryPane.Entries.Any(e => e.Hit is not null), "화면 본문 검색");
                await w.SelectPathAsync(Path.Combine(root, "회의록_20261113.txt"), null);
                await Settle();
                CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(w).Handle), art, "07-본문검색결과", "png");
                // A second search for a name term must still run in the original folder, so
                // sample.pdf is found. The query is then cleared and the root reloaded so later
                // checks see a normal listing.
                w.SetSearchQuery("sample");
                await w.SearchAsync();
                Assert(w.PrimaryPane.Entries.Any(e => e.Name == "sample.pdf"), "반복 검색 원래 폴더 유지");
                w.SetSearchQuery("");
                await w.NavigateAsync(root, null, true, true);
            });

            await Check("AI 요약 패널·원문 링크·태그 추천 반복 표시", async () =>
            {
                await w.SelectPathAsync(Path.Combine(root, "회의록_20261113.txt"), null);
                // Switches the preview to its second tab, then shows a hand-built result carrying
                // a quote, a valid evidence flag and a reference back to the source file; no model
                // is called.
                w.DocumentPreview.Tabs.SelectedIndex = 1;
                var result = new AiResult { Title = "설계 변경 회의 요약 (검증용 모의 응답)", Model = "모의 응답", AnalyzedCharacters = 68, Tags = ["PLM", "설계변경"], Points = [new() { Text = "출시 예정일은 12월 4일입니다.", Quote = "출시일은 12월 4일입니다.", EvidenceValid = true, References = [new() { Path = Path.Combine(root, "회의록_20261113.txt"), Label = "2행", Text = "출시일은 12월 4일입니다." }] }] };
                // Calls ShowSummary twice with the same result to exercise repeated display of the
                // same tags and points; the screenshot records the panel after the second call.
                w.DocumentPreview.ShowSummary(result);
                w.DocumentPreview.ShowSummary(result);
                await Settle();
                CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(w).Handle), art, "08-AI요약패널-모의응답", "png");
                // Restores the first preview tab for later checks.
                w.DocumentPreview.Tabs.SelectedIndex = 0;
            });

            await Check("캡처 이미지·PNG/JPG 저장·클립보드", () =>
            {
                // Snapshots the window at the 1420 by 880 size set at the start and saves it twice
                // under one base name. The PNG save passes true, and the assertion then requires
                // an image on the clipboard as well as both files.
                var image = CaptureService.Snapshot(w, 1420, 880);
                var png = CaptureService.Save(image, root, "검증캡처", "png", true);
                var jpg = CaptureService.Save(image, root, "검증캡처", "jpg");
                Assert(File.Exists(png) && File.Exists(jpg) && Clipboard.ContainsImage(), "캡처 저장");
                // The check body is synchronous, so it returns a completed task.
                return Task.CompletedTask;
            });

            // Suites from the other parts of this class run next, in this order, sharing the root
            // and the screenshot folder. Any error the window recorded over the whole pass fails
            // the final assertion.
            await RunUpdate022UiAsync(w, s, root, art);
            await RunUpdate023UiAsync(w, s, root, art);
            await RunUpdate024UiAsync(w, s, root, art);
            await RunAdvanced024UiAsync(w, s, root, art);
            await RunFinalUiAsync(w, s, root, art);
            Assert(w.LastError is null, "UI 예외: " + w.LastError);
        }
        finally { Report(s, "ui"); }
    }

    /// <summary>
    /// Checks that late work started before a reset or a navigation cannot write back into the
    /// state that replaced it: stale split-workspace restores, late selection identity lookups and
    /// late refreshes. It waits for the window to be ready, uses its own subfolder, and in finally
    /// clears two test hooks before writing the navigation report.
    /// </summary>
    public static async Task RunNavigationIsolationUiAsync(MainWindow w, AppServices s)
    {
        results.Clear();
        await w.WhenReady;
        var root = Path.Combine(Work(s), "화면격리");
        Directory.CreateDirectory(root);
        try
        {
            await Check("늦은 분할 작업환경 복원이 새 단일 탭·경로·오류창에 영향을 주지 않음", async () =>
            {
                // Prepares a dual-pane arrangement, then writes a known value into the private
                // _workspaceGeneration field through reflection; the restore calls below pass this
                // value, or this value plus one, as their token.
                w.ArrangeDualFromWorkspaceForTests();
                Assert(w.PrimaryPane.Selected.Count == 2 && w.SecondaryPane.Selected.Count > 0, "지연 분할 복원을 준비함");
                const int staleToken = 0x252003;
                const string oldLeft = @"D:\지연_왼쪽";
                const string oldRight = @"D:\지연_오른쪽";
                typeof(MainWindow).GetField("_workspaceGeneration", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .SetValue(w, staleToken);
                // Seeds both pane histories with D: paths that are never created; these stale
                // locations must not come back after the reset.
                w.PrimaryPane.SetHistory([oldLeft]);
                w.SecondaryPane.SetHistory([oldRight]);

                // Resets to a single tab without awaiting, and the assertions right after expect
                // the single-tab state to be in place already.
                w.ResetToSingleTabAsync();

                // Reads ExplorerPane's private _path through reflection; a value that is not a
                // string, including null, means the right pane holds no path.
                var pathField = typeof(ExplorerPane).GetField("_path", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                Assert(!w.SplitMode && w.TabCount == 1, "새 단일 탭 상태");
                Assert(pathField.GetValue(w.SecondaryPane) is not string && w.PrimaryPane.History.Current != oldRight, "늦은 오른쪽 경로 복원 차단");

                // Invokes ApplyWorkspaceState on the right pane through reflection, with the old
                // path, an old history and one stale entry. After the reset none of it may take
                // effect.
                typeof(ExplorerPane).GetMethod("ApplyWorkspaceState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)!
                    .Invoke(w.SecondaryPane, [new PaneWorkspaceState(oldRight, @"[""오래된 기록""]", @"[{""Name"":""늦은 열 항목"",""Path"":""D:\\늦음""}]")]);
                Assert(pathField.GetValue(w.SecondaryPane) is not string && !w.SecondaryPane.Entries.Any(entry => entry.Path == @"D:\늦음"), "늦은 우측 열 상태 적용 차단");

                // Calls the private ArrangeRestoredDualPane with a token one above the stored
                // value. It must not set a right-pane path or reopen split mode, and it must not
                // leave the restore-error status behind.
                typeof(MainWindow).GetMethod("ArrangeRestoredDualPane", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(w, [staleToken + 1, new PaneWorkspaceState(oldRight, "[]", "[]")]);
                Assert(pathField.GetValue(w.SecondaryPane) is not string && !w.SplitMode, "새 우측 열 복원 시도 차단");
                Assert(w.LastStatus != "분할 작업환경 복원 중 오류", "늦은 복원이 오류창을 띄우지 않음");
            });

            await Check("복원 중 수동 경로 이동·우측 닫기를 늦은 복원이 되돌리지 않음", async () =>
            {
                // Covers the user moving or closing panes while a restore is pending. Each half
                // first stores its own generation value, then performs the manual action, then
                // replays the restore with that same value.
                var target = Path.Combine(root, "수동이동");
                Directory.CreateDirectory(target);
                w.ArrangeDualFromWorkspaceForTests();
                Assert(w.PrimaryPane.Selected.Count == 2, "지연 경로 복원을 준비함");
                const int moveToken = 0x252005;
                const int closeToken = 0x252006;
                typeof(MainWindow).GetField("_workspaceGeneration", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .SetValue(w, moveToken);
                // Navigates the left pane by hand after the generation value is stored; the
                // replayed restore must leave both the pane path and its current history entry at
                // the target.
                await w.NavigateAsync(target, w.PrimaryPane, true, true);
                Assert(IsSamePath(w.PrimaryPane.Path, target), "도착하지 않은 수동 경로 이동");
                typeof(MainWindow).GetMethod("ArrangeRestoredDualPane", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(w, [moveToken, Workspace()]);
                Assert(IsSamePath(w.PrimaryPane.Path, target) && w.PrimaryPane.History.Current == target, "늦은 우선 복원이 수동 이동을 되돌림");

                w.ArrangeDualFromWorkspaceForTests();
                Assert(w.PrimaryPane.Selected.Count == 2, "지연 닫기 복원을 준비함");
                typeof(MainWindow).GetField("_workspaceGeneration", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .SetValue(w, closeToken);
                // Closing the right pane must leave split off and the right pane unloaded. The
                // replayed restore, which carries a right-pane history and entries, must not
                // reopen it.
                w.SetSplit(false, true);
                Assert(!w.SplitMode && !w.SecondaryPane.Loaded, "우측 열 닫힘을 도착하지 않음");
                typeof(MainWindow).GetMethod("ArrangeRestoredDualPane", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(w, [closeToken, Workspace(right: @"[""늦은 기록""]", entries: @"[{""Name"":""늦음"",""Path"":""D:\\늦은_우측""}]")]);
                var secondaryPane = w.SecondaryPane;
                bool loaded = secondaryPane.Loaded;
                bool isSplit = w.SplitMode;
                Assert(!isSplit && !loaded, "닫힘 의사가 늦은 우선 경로 복원에 되살아남");
            });

            // Local helper for the following checks: creates the parent folder first, so writes
            // into new subfolders succeed, then writes the text.
            static void WriteText(string path, string text)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, text);
            }

            await Check("늦은 파일 식별자 조회가 최신 파일 미리보기를 덮어쓰지 않음", async () =>
            {
                var zOld = Path.Combine(root, "식별자_지연_이전.txt");
                var aLatest = Path.Combine(root, "식별자_최신_보호.txt");
                WriteText(zOld, "이전 선택 본문");
                WriteText(aLatest, "최신 선택 본문");
                // Navigates with false as the last argument, unlike the earlier navigations that
                // pass true. The baseline preview must show the older file before any hold starts.
                await w.NavigateAsync(root, null, true, false);
                await w.SelectPathAsync(zOld, null);
                await w.WaitForPreviewIdleForTests();
                Assert(w.DocumentPreview.Current?.Path == zOld, "지연 대상 파일의 기준 미리보기");

                // Takes a hold on selection identity lookups, starts a refresh while the hold is
                // in effect, and starts a second hold. The selection is moved to the newer file
                // before the first release, so the old refresh can only finish after the newer
                // selection exists.
                await w.HoldSelectionIdentityAsync();
                Task oldRefresh = w.RefreshAsync();
                Task held = w.HoldSelectionIdentityAsync();
                Assert(await w.PrimaryPane.Select(aLatest, notify: false), "최신 선택 변경 준비");
                // Release order matters here. The first release lets the old refresh complete, and
                // the newer selection must survive it; the second release lets the later hold
                // finish, after which the preview must still show the newer file.
                await w.ReleaseHeldSelectionIdentityAsync();
                await w.AwaitForTestsAsync(oldRefresh);

                Assert(w.PrimaryPane.SelectedEntry?.Path == aLatest, "최신 선택이 늦은 갱신 뒤에도 보호됨");
                await w.ReleaseHeldSelectionIdentityAsync();
                await w.AwaitForTestsAsync(held);
                await w.WaitForPreviewIdleForTests();
                Assert(w.DocumentPreview.Current?.Path == aLatest, "늦은 이전 파일 식별자가 최신 미리보기로 돌아오지 않음");
            });

            await Check("미리보기 조회 대기 중 폴더 이동 후에는 이전 파일을 표시하지 않음", async () =>
            {
                var first = Path.Combine(root, "식별자_교체폴더1.txt");
                var second = Path.Combine(root, "식별자_교체폴더2.txt");
                var next = Path.Combine(root, "폴더이동후");
                WriteText(first, "교체 전 첫 폴더");
                WriteText(second, "교체 전 둘째 폴더");
                Directory.CreateDirectory(next);
                await w.NavigateAsync(root, null, true, false);
                await w.SelectPathAsync(first, null);
                await w.WaitForPreviewIdleForTests();

                // Uses the same hold pattern, but this time a selection of the first file is
                // pending while the window navigates to an empty subfolder. Once released, the
                // stale lookup must not bring a preview back, so Current stays null.
                await w.HoldSelectionIdentityAsync();
                Task stale = w.SelectPathAsync(first, null);
                Task held = w.HoldSelectionIdentityAsync();
                await w.NavigateAsync(next, null, true, true);
                await w.ReleaseHeldSelectionIdentityAsync();
                await w.AwaitForTestsAsync(stale);
                await w.AwaitForTestsAsync(held);

                Assert(IsSamePath(w.PrimaryPane.Path, next), "대기 조회 뒤 새 폴더로 이동");
                Assert(w.DocumentPreview.Current is null, "대기 조회가 이전 폴더 미리보기를 되살리지 않음");
            });

            await Check("동일 폴더 자동 새로고침은 진행 중 선택 미리보기를 유지", async () =>
            {
                var path = Path.Combine(root, "식별자_자동갱신보호.txt");
                WriteText(path, "자동 새로고침 전 본문");
                // Holds a refresh of the same folder while the file's content changes on disk.
                // After both releases, the selected entry must be this file.
                await w.HoldSelectionIdentityAsync();
                Task refreshed = w.RefreshAsync();
                Task held = w.HoldSelectionIdentityAsync();
                WriteText(path, "자동 새로고침 뒤 본문");
                await Settle();
                await w.ReleaseHeldSelectionIdentityAsync();
                await w.AwaitForTestsAsync(refreshed);
                await w.ReleaseHeldSelectionIdentityAsync();
                await w.AwaitForTestsAsync(held);
                Assert(w.PrimaryPane.SelectedEntry?.Path == path, "자동 새로고침이 선택을 해제하지 않음");
            });
            // Any error the window recorded during these scenarios fails the run.
            Assert(w.LastError is null, "화면 격리 예외: " + w.LastError);
        }
        finally
        {
            // Clears both test hooks in finally, even when a check throws, so they cannot affect
            // later runs.
            w.BeforeFolderEnumerationForTests = null;
            w.SelectionIdentityForTests = null;
            Report(s, "navigation");
        }
    }

    /// <summary>
    /// Covers paste and import completion while indexing is unfinished. Checks include preserved
    /// content and classification, an undo that leaves modified copies alone, cancellation and
    /// corrupted-copy recovery, link refusal for metadata, progress coalescing, and pane state
    /// guarded while a slow listing is pending.
    /// </summary>
    public static async Task RunPasteCompletionUiAsync(MainWindow w, AppServices s)
    {
        results.Clear();
        await w.WhenReady;
        var root = Path.Combine(Work(s), "붙여넣기완료027");
        Directory.CreateDirectory(root);
        try
        {
            await Check("복사 내용·빈 폴더·분류 보존 및 수정된 결과 되돌리기 보호", async () =>
            {
                // Builds the source tree: three subfolders, one left empty, and a top-level and a nested report,
                // each with a Zone.Identifier alternate data stream (the Windows mark of the web).
                // The target already holds a file with the same name as the nested content file.
                var source = Path.Combine(root, "복사원본");
                var target = Path.Combine(root, "복사대상");
                Directory.CreateDirectory(Path.Combine(source, "하위폴더"));
                Directory.CreateDirectory(Path.Combine(source, "빈폴더"));
                Directory.CreateDirectory(Path.Combine(source, "세부"));
                Directory.CreateDirectory(target);
                File.WriteAllText(Path.Combine(source, "보고서.txt"), "완료 문서");
                File.WriteAllText(Path.Combine(source, "하위폴더", "내용.txt"), "보존 내용");
                File.WriteAllText(Path.Combine(source, "보고서.txt:Zone.Identifier"), "Zone=3\r\nReferrerUrl=https://example.invalid/report");
                File.WriteAllText(Path.Combine(source, "세부", "보고서.txt"), "중첩 문서");
                File.WriteAllText(Path.Combine(source, "세부", "보고서.txt:Zone.Identifier"), "Zone=3\r\nReferrerUrl=https://example.invalid/nested");
                File.WriteAllText(Path.Combine(target, "내용.txt"), "기존 이름");
                // Classifies the nested content file before import; the import must also place a
                // copy under a folder named after that classification at the root.
                s.Store.SetClassification(Path.Combine(source, "하위폴더", "내용.txt"), "기밀", "사용자 지정", default, default);
                var results = await s.Files.ImportAsync([source], target);
                var copied = Path.Combine(target, "복사원본");
                Assert(results.SingleOrDefault()?.Status == FileOperationStatus.Done, "복사 완료 결과");
                Assert(File.Exists(Path.Combine(copied, "보고서.txt")), "파일 복사");
                Assert(File.Exists(Path.Combine(copied, "하위폴더", "내용.txt")), "하위 폴더 복사");
                Assert(Directory.Exists(Path.Combine(copied, "빈폴더")), "빈 폴더 복사");
                Assert(File.Exists(Path.Combine(root, "기밀", "복사원본", "하위폴더", "내용.txt")), "분류 폴더 보존");
                var copiedReport = Path.Combine(copied, "보고서.txt");
                var copiedZone = copiedReport + ":Zone.Identifier";
                // The copied report must carry a non-empty mark-of-the-web value, showing the
                // stream travelled with the copy.
                Assert(Interop.FileSecurity.MotwValue(copiedReport) != string.Empty, "MOTW 상태 확인");
                // Modifies the copy after import: its content is replaced with the nested report's
                // bytes and a zone stream is written for a nested copy. Both zone streams then get
                // the same fixed write time, which the undo must not reset.
                WindowsFileOperations.ReplaceFile(copiedReport, File.ReadAllBytes(Path.Combine(source, "세부", "보고서.txt")));
                var replacedZone = Path.Combine(copied, "세부", "보고서.txt:Zone.Identifier");
                File.WriteAllText(replacedZone, "Zone=3\r\nReferrerUrl=https://example.invalid/copied");
                File.SetLastWriteTimeUtc(copiedZone, new DateTime(2099, 1, 2, 3, 4, 5, DateTimeKind.Utc));
                File.SetLastWriteTimeUtc(replacedZone, new DateTime(2099, 1, 2, 3, 4, 5, DateTimeKind.Utc));
                Assert(File.ReadAllText(copiedReport) == "중첩 문서", "복사된 보고서 변경");
                // Undoing the import must not delete or roll back a copy changed since, nor touch
                // the zone streams whose times were set, so content, existence and times are
                // compared afterwards.
                await s.Files.UndoLastAsync();
                Assert(File.Exists(copiedReport), "수정된 복사본 지킴");
                Assert(File.ReadAllText(copiedReport) == "중첩 문서", "수정된 복사 계열 내용 보존");
                Assert(File.GetLastWriteTimeUtc(copiedZone) == new DateTime(2099, 1, 2, 3, 4, 5, DateTimeKind.Utc), "수정된 주 본문의 MOTW 표현 보존");
                Assert(File.Exists(replacedZone), "수정된 중첩 파일의 MOTW 지킴");
                Assert(File.GetLastWriteTimeUtc(replacedZone) == new DateTime(2099, 1, 2, 3, 4, 5, DateTimeKind.Utc), "수정된 중첩 파일의 MOTW 표현 보존");
            });

            await Check("검증 중 취소·손상 거부·임시파일 정리·재시도", async () =>
            {
                var source = Path.Combine(root, "취소원본");
                var cancelledTarget = Path.Combine(root, "취소대상");
                var failedTarget = Path.Combine(root, "검증실패대상");
                Directory.CreateDirectory(source);
                Directory.CreateDirectory(cancelledTarget);
                Directory.CreateDirectory(failedTarget);
                File.WriteAllText(Path.Combine(source, "취소문서.txt"), "중단된 내용");
                // The progress callback cancels the token on the first sampled report. If
                // ImportAsync returns anyway, the thrown exception fails the check; only
                // OperationCanceledException is accepted.
                using var cancellation = new CancellationTokenSource();
                try
                {
                    await s.Files.ImportAsync([source], cancelledTarget, new Progress<JobProgress>(progress =>
                    {
                        if (!progress.Sampled) return;
                        cancellation.Cancel();
                    }), cancellation.Token);
                    throw new Exception("취소 무시");
                }
                catch (OperationCanceledException) { }
                // No staging folder named after the target may remain under the .AIExplorer import
                // folder after cancellation, and a fresh import of the same source into another
                // folder must then succeed.
                Assert(!Directory.Exists(Path.Combine(cancelledTarget, ".AIExplorer import", Path.GetFileName(cancelledTarget))), "취소 뒤 임시 붙여넣기 항목 없음");
                var failedOperation = await s.Files.ImportAsync([source], failedTarget);
                Assert(failedOperation.Single().Status == FileOperationStatus.Done, "중단 뒤 재시도 성공");

                // Fills 1024 * 1024 + 17 = 1,048,593 random bytes, so the single byte written by
                // the substituted copy matches neither the length nor the content.
                var content = new byte[1024 * 1024 + 17];
                Random.Shared.NextBytes(content);
                var mismatchSource = Path.Combine(root, "검증실패원본.bin");
                var mismatchTarget = Path.Combine(root, "손상대상");
                Directory.CreateDirectory(mismatchTarget);
                File.WriteAllBytes(mismatchSource, content);
                // Swaps the static copy delegate. Calls for other sources go to the saved
                // original. The first call for the mismatch source restores the original, writes
                // one byte to the destination and returns false, so only that first attempt is
                // corrupted and the retry copies normally.
                var originalCopy = Interop.NativeFileCopy.Copy;
                Interop.NativeFileCopy.Copy = (source, destination, _, __, ___, ____) =>
                {
                    if (source != mismatchSource) return originalCopy(source, destination, _, __, ___, ____);
                    Interop.NativeFileCopy.Copy = originalCopy;
                    File.WriteAllBytes(destination, [7]);
                    return false;
                };
                try
                {
                    // The corrupted attempt must surface as an IOException and leave no staging
                    // folder behind; the retry must then produce a file whose length equals the
                    // source's.
                    await s.Files.ImportAsync([mismatchSource], mismatchTarget);
                    throw new Exception("손상 허용");
                }
                catch (IOException) { }
                Assert(!Directory.Exists(Path.Combine(mismatchTarget, ".AIExplorer import", Path.GetFileName(mismatchTarget))), "손상 뒤 임시 붙여넣기 항목 없음");
                var retried = await s.Files.ImportAsync([mismatchSource], mismatchTarget);
                Assert(retried.Single().Status == FileOperationStatus.Done && new FileInfo(Path.Combine(mismatchTarget, "검증실패원본.bin")).Length == content.LongLength, "검증 실패 뒤 재시도");
            });

            await Check("인덱싱 연결과 메타데이터 연결의 독립·본문 없는 상태 조회", async () =>
            {
                var indexSource = Path.Combine(root, "상대분리원본");
                var metadataSource = Path.Combine(root, "상대분리색인복사");
                // Both copy paths are resolved against the process current directory, not the work
                // root.
                var indexedCopy = Path.GetFullPath(@".\상대분리원본");
                var metadataCopy = Path.GetFullPath(@"..\AIExplorerNativeTests\상대분리색인복사");
                Directory.CreateDirectory(indexSource);
                Directory.CreateDirectory(metadataSource);
                File.WriteAllText(Path.Combine(indexSource, "보존.txt"), "같은 원본");
                File.WriteAllText(Path.Combine(metadataSource, "보존.txt"), "같은 색인복사");
                await s.Files.IndexAsync([Path.Combine(indexSource, "보존.txt")]);
                await s.Files.IndexAsync([Path.Combine(metadataSource, "보존.txt")]);
                var indexLink = Path.Combine(indexSource, "색인.link");
                // Creates a symbolic link inside the indexed source that points at the path
                // resolved from the current directory. Queueing metadata for the link must throw
                // InvalidOperationException, and no link file may appear at either resolved
                // location.
                File.CreateSymbolicLink(indexLink, indexedCopy);
                try
                {
                    await s.Files.QueueMetadataAsync(indexLink);
                    throw new Exception("연결 허용");
                }
                catch (InvalidOperationException) { }
                Assert(!File.Exists(Path.Combine(indexedCopy, "색인.link")), "원본 자취 없음");
                Assert(!File.Exists(Path.Combine(metadataCopy, "색인.link")), "복사본 자취 없음");
                // Compares paths after GetFullPath and ignoring case; the index must list the
                // resolved copy path.
                Assert((await s.Store.GetIndexedAsync()).Any(e => string.Equals(Path.GetFullPath(e.Path), Path.GetFullPath(indexedCopy), StringComparison.OrdinalIgnoreCase)), "색인은 버전 연결을 사용");
                await s.Files.QueueMetadataAsync(Path.Combine(metadataSource, "보존.txt"));
                try
                {
                    // ContentStateAsync without arguments must throw ArgumentException. Tokens are
                    // cleared afterwards so the next check starts with none pending.
                    await s.Files.ContentStateAsync();
                    throw new Exception("상태 조회 허용");
                }
                catch (ArgumentException) { }
                await s.Files.ClearTokensAsync();
            });

            await Check("대량 색인 진행 알림 최신값 병합·이전 작업 알림 차단", () =>
            {
                // Coalescing check: 100,000 offers reuse one mutable JobProgress for the active
                // job. Take must still return Done 99,999 and file-99999 after the shared object
                // is changed to -1, which shows the stored snapshot is independent. A second Take
                // returns null, and the offer keyed stale is ignored.
                var latest = new LatestIndexProgress();
                latest.Start("active");
                var progress = new JobProgress { Type = "index" };
                for (var i = 0; i < 100_000; i++)
                {
                    progress.Done = i;
                    progress.Current = "file-" + i;
                    latest.Offer("active", progress);
                }
                progress.Done = -1;
                progress.Current = "외부에서 변경";
                latest.Offer("stale", new JobProgress { Done = -2 });
                var pending = latest.Take("active");
                Assert(pending?.Done == 99_999 && pending.Current == "file-99999" && latest.Take("active") is null, "10만 알림도 최신 한 개 독립 스냅샷");
                latest.Offer("active", new JobProgress { Done = 1 });
                // After Stop on the active job and Start on a new one, an offer still keyed to the
                // old name must not reach the new job.
                latest.Stop("active");
                latest.Start("new");
                latest.Offer("active", new JobProgress { Done = 2 });
                Assert(latest.Take("new") is null, "종료된 색인 알림이 새 작업에 섞이지 않음");
                return Task.CompletedTask;
            });

            await Check("인덱싱이 끝나지 않아도 붙여넣기·진행창·목록 갱신 완료", async () =>
            {
                var source = Path.Combine(root, "완료원본");
                var target = Path.Combine(root, "완료대상");
                Directory.CreateDirectory(Path.Combine(source, "색인 대기"));
                Directory.CreateDirectory(target);
                // Writes four text files in a subfolder. One path inside the future pasted copy is
                // indexed first, so content tokens exist and indexing is still unfinished when the
                // paste runs.
                for (var i = 0; i < 4; i++) File.WriteAllText(Path.Combine(source, "색인 대기", $"문서-{i}.txt"), "붙여넣은 직후에도 접근할 수 있는 내용" + i);
                var recordedTarget = Path.Combine(target, Path.GetFileName(source));
                await s.Files.IndexAsync([Path.Combine(recordedTarget, "색인 대기", "문서-0.txt")]);
                Assert(await s.Files.HasContentTokensAsync(), "중단될 대량 색인 토큰");
                var metadataFixture = Path.Combine(source, "메타데이터 대기.txt");
                // Queues metadata for a path in the source; its stored entry is compared before
                // and after the paste below, and the no-argument state query must again throw
                // ArgumentException.
                await s.Files.QueueMetadataAsync(metadataFixture);
                try
                {
                    await s.Files.ContentStateAsync();
                    throw new Exception("상태 조회 허용");
                }
                catch (ArgumentException) { }
                // The paste must complete and the target listing must show the pasted folder
                // immediately, while content tokens from the unfinished indexing remain.
                var operation = await s.Files.ImportAsync([source], target);
                Assert(operation.Single().Status == FileOperationStatus.Done, "색인 진행 중 붙여넣기 성공");
                Assert((await s.Files.EntriesAsync(target)).Any(entry => IsSamePath(entry.Path, recordedTarget)), "목록을 즉시 볼 수 있음");
                Assert(await s.Files.HasContentTokensAsync(), "끝나지 않은 본문 색인이 계속 남음");
                Assert(File.Exists(Path.Combine(recordedTarget, "상대분리완료004")), "붙여넣기 산출물 노출");
                // Re-queueing metadata for the same path must keep the state MetadataOnly and
                // leave IndexedAt and Preview as stored just before.
                var before = (await s.Store.GetIndexedAsync()).Single(entry => IsSamePath(entry.Path, metadataFixture));
                var after = await s.Files.QueueMetadataAsync(metadataFixture, CancellationToken.None);
                Assert(after?.Contents.State == ContentState.MetadataOnly && before.Contents.IndexedAt == after.Contents.IndexedAt && before.Contents.Preview == after.Contents.Preview, "원본 위치의 메타데이터 연결 보존");
                var stateField = typeof(ExplorerPane).GetField("_entries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                // Builds an entry whose fields vary with the variant: path and preview end in the
                // number and size is 1 + variant, and only variant 0 is Selected and Hidden.
                // fixture(1), for example, has size 2 and preview 본문 1.
                FileEntry fixture(int variant)
                {
                    var path = @"D:\동적" + variant;
                    return new FileEntry
                    {
                        Name = "동적", Path = path, Parent = @"D:", ItemType = "텍스트 문서", Extension = ".txt", Size = 1 + variant,
                        Modified = new DateTime(2026, 7, 1 + variant, 0, 1 + variant, 2, DateTimeKind.Local),
                        Contents = new ContentState { Path = path, State = ContentState.Indexed, IndexedAt = new DateTime(2026, 7, 1 + variant, 0, 1 + variant, 2, DateTimeKind.Local), Preview = "본문 " + variant },
                        Tags = ["중요"], Classification = "초기 업로드", Status = "", Selected = variant == 0, Hidden = variant == 0,
                        Added = variant, Opacity = 1d,
                    };
                }
                // Puts a single variant 0 entry in the primary pane and selects it, then renders
                // the list on a thread-pool thread that sets renderDone when finished.
                w.PrimaryPane.Entries = [fixture(0)];
                w.PrimaryPane.SelectedEntry = w.PrimaryPane.Entries[0];
                w.PrimaryPane.Selected = [w.PrimaryPane.Entries[0].Path];
                var renderDone = new ManualResetEventSlim(false);
                var renderTask = Task.Run(async () =>
                {
                    await w.PrimaryPane.EntryListForTests.RenderAsync(w.PrimaryPane.Entries, w.PrimaryPane.ListDensity, false);
                    renderDone.Set();
                });
                // Starts a listing of the target without awaiting it, then checks that the pane
                // state is still the same list instance, holding only the variant 0 entry, while
                // that listing is pending.
                var snapshot = s.Files.EntriesAsync(target, cancellationToken: CancellationToken.None);
                var pane = stateField.GetValue(w.PrimaryPane) as List<FileEntry>;
                Assert(object.ReferenceEquals(pane, w.PrimaryPane.Entries) && pane!.Count == 1 && pane[0].Path == @"D:\동적0", "외부 스냅샷 대기 중 화면 상태 안전");
                var ready = await snapshot;
                Assert(object.ReferenceEquals(stateField.GetValue(w.PrimaryPane), w.PrimaryPane.Entries), "결과 반영 전 안전");
                // Publishing while the state is write-locked must return false and not add the
                // preview entry, and a read with a 10 ms timeout must throw TimeoutException
                // instead of waiting.
                var previewIgnored = await w.PublishExplorerEntriesForTests(new EntryUpdate(@"D:\차단 미리보기.txt", @"D:\차단 미리보기.txt", new ContentState { Path = @"D:\차단 미리보기.txt", State = ContentState.Indexed, Preview = "차단된 미리보기" }), [fixture(3)]);
                Assert(!previewIgnored && !w.PrimaryPane.Entries.Any(entry => entry.Path == @"D:\차단 미리보기.txt"), "쓰기 잠금 중 미리보기 적용 보류");
                try
                {
                    await w.ReadExplorerStateForTests(TimeSpan.FromMilliseconds(10));
                    throw new Exception("잠금 무시");
                }
                catch (TimeoutException) { }
                // Publishes the finished listing with variant 1 data. The render must finish
                // within 15 seconds, and the single entry must still show every variant 0 value,
                // so display-only state and properties not being updated are kept.
                w.PublishExplorerEntries(ready, EntryPublications(ready, [fixture(1)], true, 13, "초기 업로드", -7, new DateTime(2026, 12, 31, 0, 0, 1, DateTimeKind.Local), 0));
                Assert(renderDone.Wait(TimeSpan.FromSeconds(15)), "동적 목록 갱신 렌더 완료");
                await renderTask;
                var dynamic = w.PrimaryPane.Entries.Single();
                Assert(dynamic.Path == @"D:\동적0" && dynamic.Name == "동적" && dynamic.ItemType == "텍스트 문서" && dynamic.Parent == @"D:" && dynamic.Extension == ".txt" && dynamic.Size == 1 && dynamic.Tags.SequenceEqual(["중요"]) && dynamic.Classification == "초기 업로드" && dynamic.Contents.Preview == "본문 0" && dynamic.Added == 0,
                    "느린 조회 중 표시 전용 상태와 덮어쓰지 않은 속성 보존");
                // Runs a state read on a thread-pool thread with a callback that records a change;
                // the recorded text must become the window's last status.
                await Task.Run(() => w.ReadExplorerStateForTests(TimeSpan.FromSeconds(10), () => w.RecordExplorerStateChange("단일 화면에 기록")));
                Assert(w.LastStatus == "단일 화면에 기록", "반영된 갱신의 변경 기록 유지");
            });
            Assert(w.LastError is null, "붙여넣기 완료 예외: " + w.LastError);
        }
        finally { Report(s, "paste-completion"); }
    }

    /// <summary>
    /// Runs PDF viewing checks on a standalone NativePdfView hosted in its own owned window, plus a
    /// full-screen PdfWindow and an archive case. Every check shares the same view, so the page and
    /// zoom left by one check are where the next one starts.
    /// </summary>
    public static async Task RunPdfScrollUiAsync(MainWindow w, AppServices s)
    {
        results.Clear();
        await w.WhenReady;
        var folder = Work(s);
        var file = PdfScrollFixture(folder, "scroll-five.pdf", 5);
        var view = new NativePdfView();
        var window = new System.Windows.Window { Owner = w, Title = "PDF 스크롤 검증", Width = 900, Height = 650, Content = view };
        window.Show();
        try
        {
            await Check("PDF 페이지 중간 스크롤·끝/시작 전환·연속 입력 중복 방지", async () =>
            {
                // The generated tall pages must open at page 1, with adjacent pages available and
                // a positive continuous offset. Two transition calls back to back must advance one
                // page only, landing near the top of page 2.
                Assert(await view.OpenAsync(file, folder), "세로 PDF 열기");
                Assert(view.PageNumber == 1 && view.HasAdjacentPages && view.ContinuousOffset > 0, "첫 페이지에서 아래 오프셋");
                NativePdfView.BeginWheelTransitionForTests();
                NativePdfView.BeginWheelTransitionForTests();
                await Task.Delay(80);
                Assert(view.PageNumber == 2 && view.ContinuousOffset < 5, "경계 이동 후 같은 종점 夽 번만 실행");
                // Waits 260 ms before the next move. MoveContinuous(1) from page 2 must then reach
                // page 3, and MoveContinuous(-1) must return to page 2.
                await Task.Delay(260);
                view.MoveContinuous(1);
                Assert(view.PageNumber == 3, "페이지 끝에서 다음 쪽 시작");
                view.MoveContinuous(-1);
                Assert(view.PageNumber == 2, "처음 부분에서 이전 쪽 끝");
            });
            await Check("PDF 두 페이지·홀수 마지막·전체 맞춤·고해상도 휠", async () =>
            {
                // Switches to two-page mode at zoom -1 and re-renders the current page keeping its
                // position. The moves that follow step between the page pair and a single page,
                // and page, visible count and offset are asserted at each stop.
                await view.PrepareContinuousPairForTests();
                view.Apply(new PdfViewState(view.PageNumber, -1d, 0, "", false, true));
                await view.RenderAsync(view.PageNumber, keepPosition: true, force: true);
                Assert(view.VisiblePageCount == 2 && view.PageNumber == 1, "두 페이지 보기");
                Assert(await view.WaitForPreparedPairForTests(1), "같은 쪽 쌍 준비");
                view.MoveContinuous(1);
                await Task.Delay(120);
                Assert(view.PageNumber == 2 && view.VisiblePageCount is 1, "두 페이지에서 다음 부분의 1쪽으로 이동");
                Assert(await view.WaitForPreparedPairForTests(1), "다음 족의 다음 부분 렌더 완료");
                view.MoveContinuous(-1);
                await Task.Delay(120);
                Assert(view.PageNumber == 1 && view.VisiblePageCount == 2 && view.ContinuousOffset > 0, "홀수 마지막 다음 이동은 같은 쪽의 아래 부분");
                Assert(await view.WaitForPreparedPairForTests(1), "같은 쪽 다음 부분의 준비");
                view.MoveContinuous(-1);
                await Task.Delay(120);
                Assert(view.PageNumber == 1 && view.ContinuousOffset == 0, "두 페이지에서 이전 부분의 1쪽 시작으로 이동");
                // Goes back to single-page 75% zoom. A wheel delta of 360, three standard notches
                // of 120, must scroll further inside page 1 instead of changing page.
                view.Apply(new PdfViewState(view.PageNumber, 0.75d, 0, "", false, false));
                await view.RenderAsync();
                var before = view.ContinuousOffset;
                NativePdfView.ResetInputForTests(3, view.PageNumber, view.VisiblePageCount);
                Assert(PageViewer.DispatchWheelForTests(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 1, 0, 0, 360), view, zoomIn: false), "세로 휠 처리");
                await Task.Delay(80);
                Assert(view.PageNumber == 1 && view.ContinuousOffset > before, "한 단계마다 큰 폭으로 내부 이동");
            });
            await Check("PDF 배율·회전·수정키·새 문서 격리·전체 화면 휠", async () =>
            {
                // Sets 150% and renders it. One Ctrl+wheel notch multiplies the zoom by 1.25, so
                // 150 becomes 187.5. A Shift+wheel notch scrolls sideways and must leave the
                // continuous offset unchanged.
                view.Apply(new PdfViewState(1, 0.75d, 0, "", false, false));
                await view.RenderAsync();
                view.Apply(new PdfViewState(1, 1.5d, 0, "", false, false));
                await view.RenderAsync();
                Assert(PageViewer.DispatchWheelForTests(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 1, 0, 0, 120), view, zoomIn: true), "Ctrl+휠 확대 처리");
                await Task.Delay(80);
                Assert(System.Math.Abs(view.ZoomPercent - 187.5) < 1, "Ctrl+휠 1.25배");
                var beforeShift = view.ContinuousOffset;
                Assert(PageViewer.DispatchWheelForTests(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 1, 0, 0, 120), view, zoomIn: false, shift: true), "Shift+휠 좌우 이동 처리");
                Assert(view.ContinuousOffset == beforeShift, "Shift+휠은 너비 배율을 보존하는 가로 이동");
                // Reopening the same file counts as a new document and must reset the page to 1.
                Assert(await view.OpenAsync(file, folder), "수정키 뒤 새 문서 열기");
                Assert(view.PageNumber == 1 && view.ZoomPercent > 0 && view.ContinuousOffset == 0.5, "새 문서의 배율·회전·위치 초기화");
                // Fixes page 2 at a zoom of 1.5, asserted here as 112.5%. The full-screen window
                // must open on page 2 above 100%. One Ctrl+wheel notch must give 112.5 * 1.25 =
                // 140.625, shown as 140% in the title, and Shift+wheel must keep that figure.
                view.Apply(new PdfViewState(2, 1.5d, 0, "", false, false));
                await view.RenderAsync();
                Assert(Math.Abs(view.ZoomPercent - 112.5) < 1, "확대 검증용 새 상태");
                // Closes every open PdfWindow first, so the new one is the only full-screen
                // viewer.
                await PdfWindow.CloseAllAsync();
                var fullScreen = new PdfWindow(file) { Owner = w };
                await fullScreen.Viewer.OpenAsync(file, folder);
                fullScreen.Show();
                await Settle();
                Assert(fullScreen.Viewer.Zoom > 0 && fullScreen.Viewer.ZoomPercent > 100 && fullScreen.Viewer.PageNumber == 2, "전체 화면의 원본 확대와 현재 쪽");
                Assert(PageViewer.DispatchWheelForTests(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 1, 0, 0, 120), fullScreen.Viewer, zoomIn: true), "전체 화면 Ctrl+휠 확대 처리");
                await Task.Delay(80);
                Assert(Math.Abs(fullScreen.Viewer.ZoomPercent - 140.625) < 1, "전체 화면도 현재 보기 기준 1.25배");
                Assert(PageViewer.DispatchWheelForTests(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 1, 0, 0, 120), fullScreen.Viewer, zoomIn: false, shift: true), "전체 화면 Shift+휠 좌우 이동 처리");
                Assert(fullScreen.Viewer.ZoomPercent > 100 && fullScreen.Title.Contains("140%", StringComparison.Ordinal), "전체 화면 가로 이동의 비율 보존");
                fullScreen.Close();
                CaptureService.Save(CaptureService.Snapshot(w, (int)w.ActualWidth, (int)w.ActualHeight), w.AppData.DataRoot + @"\screenshots", "0241-전체화면와이드확대이동", "png", false);
            });
            await Check("PDF 방향키와 페이지 키 이동, 처음·끝 페이지 범위 보호", async () =>
            {
                // Starts on the last of five pages. PageDown is handled but must stay on page 5,
                // and PageUp must go to 4. Right and Left each change the page and step the zoom,
                // asserted as 62.5% and then 50%.
                view.Apply(new PdfViewState(5, 0.75d, 0, "", false, false));
                await view.RenderAsync(5);
                var key = PageViewer.HandleKeyForTests(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.PageDown));
                Assert(key.Handled && view.PageNumber == 5, "끝 페이지에서 가로 키는 범위 밖으로 이동하지 않음");
                key = PageViewer.HandleKeyForTests(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.PageUp));
                Assert(key.Handled && view.PageNumber == 4, "일반 PageUp 키도 이전 페이지로 이동");
                key = PageViewer.HandleKeyForTests(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Right));
                Assert(key.Handled && view.PageNumber == 5 && Math.Abs(view.ZoomPercent - 62.5) < 1, "PDF 오른쪽 방향키는 배율 단계로 이동");
                key = PageViewer.HandleKeyForTests(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Left));
                Assert(key.Handled && view.PageNumber == 4 && Math.Abs(view.ZoomPercent - 50) < 1, "PDF 왼쪽 방향키는 이전 배율 단계로 이동");
                CaptureService.Save(CaptureService.Snapshot(w, (int)w.ActualWidth, (int)w.ActualHeight), w.AppData.DataRoot + @"\screenshots", "0242-PDF가로키배율단계이동", "png", false);
            });
            await Check("압축·해제 폴더/상자 아이콘·우클릭 일관성", async () =>
            {
                // Creates an archive from a one-file folder; its entry must use icon key r7 and
                // list 해제 first in the context menu. The archive is renamed before extraction, and
                // the single extracted folder must use r6 with 열기 first.
                var source = Path.Combine(folder, "압축원본"); Directory.CreateDirectory(source);
                await File.WriteAllTextAsync(Path.Combine(source, "문서.txt"), "압축 내용");
                var result = await s.Archives.CreateAsync(source, folder);
                var store = MainWindowEntries.Lazy(result.Path);
                Assert(store.Icon == "r7" && (await s.Store.ContextActionsAsync(result.Path)).First() == ("r7", "해제"), "압축 파일은 상자 아이콘과 해제 메뉴");
                var extract = Path.Combine(folder, "해제"); Directory.CreateDirectory(extract);
                var archive = await s.Files.RenameAsync(result.Path, "묶음");
                Assert((await s.Archives.ExtractAsync(archive, extract)).Result == ExtractionResult.Extracted, "압축 해제 성공");
                var folders = Directory.GetDirectories(extract);
                var entry = MainWindowEntries.Lazy(folders.Single());
                Assert(entry.Icon == "r6" && (await s.Store.ContextActionsAsync(folders.Single())).First() == ("p5", "열기"), "압축 해제 폴더 아이콘과 열기 메뉴");
            });
        }
        finally
        {
            window.Close();
            view.Dispose();
            Report(s, "pdf-scroll");
        }
    }

}
