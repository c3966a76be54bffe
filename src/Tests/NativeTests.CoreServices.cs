/*
 * Runs end-to-end checks of the app's core services and its WPF windows against real files, a real
 * profile store and real controls, grouped by release. Each check gives Check a label and a body,
 * and the body pairs each condition with a label through Assert. The core groups build their own
 * folders under root or s.DataRoot and open extra AppServices, Store or CredentialService
 * instances on separate profiles, so the shared services s are never reopened. The UI groups pass
 * the same window, services, root and art arguments on to their helper checks.
 * RunWindowLifecycleAsync is the public entry; it clears the shared results first and always
 * reports under "windows".
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

/// <summary>
/// 사용자가 지시한 모든 항목을 실제 설정 DB·실제 파일·실제 WPF 컨트롤로 검증합니다.
/// </summary>
public static partial class NativeTests
{
    private static async Task RunUpdate023CoreAsync(AppServices s, string root)
    {
        await Check("파일 정리 · 숫자 버전·보호본·유사 이름 확인·아카이브·복원", async () =>
        {
            var folder = Path.Combine(root, "파일정리검증");
            Directory.CreateDirectory(folder);
            // Three numbered versions of one name, where v10 must rank above v2 by number even
            // though "v10" sorts before "v2" as text, plus two names one character apart that form
            // the similar-name group, and a lone file with no counterpart.
            foreach (var name in new[] { "설계요구사항_v1.txt", "설계요구사항_v2.txt", "설계요구사항_v10.txt", "회의검토보고서_최종.txt", "회의검토보거서_수정.txt", "개별파일.txt" })
                File.WriteAllText(Path.Combine(folder, name), name);
            var approved = s.Files.Entry(Path.Combine(folder, "설계요구사항_v2.txt"));
            approved.Meta.Role = "승인본"; s.Store.SaveMeta(approved.Meta);
            var service = new FileCleanupService(s);
            var groups = await service.ScanAsync(folder, false, null, default);
            // Single throws if v10 sits in no group or in several, so this also proves the three
            // versions share one group.
            var version = groups.Single(g => g.Items.Any(f => f.Entry.Name == "설계요구사항_v10.txt"));
            Assert(version.Keeper.Entry.Name == "설계요구사항_v10.txt" && version.Confirmed, "v10 최신 판정");
            // Of the three versions, keeper v10 and protected v2 are both excluded, which leaves
            // only v1 selected: a count of exactly 1.
            Assert(version.Items.Count(f => f.Selected) == 1 && !version.Items.Single(f => f.Protected).Selected, "최신·승인본 보호");
            var similar = groups.Single(g => g.Similar);
            // Similar-name groups start unconfirmed with nothing selected, so nothing moves until
            // the user picks a keeper.
            Assert(!similar.Confirmed && similar.Items.All(f => !f.Selected), "유사 이름은 확인 전 이동 안 함");
            // Keep(item, true) is the user's choice; the check only needs the chosen item to
            // become keeper and exactly one of the other items to become selected.
            var userChosen = similar.Items[1]; similar.Keep(userChosen, true);
            Assert(userChosen.IsKeeper && similar.Items.Count(f => f.Selected) == 1, "사용자 최신본 선택");
            var operations = new List<Operation>();
            // Only the version group is archived; every Operation reported through the callback is
            // collected so the move can be undone below.
            await service.ArchiveAsync(new[] { version }, operations.Add, default);
            // The one selected item is v1; Target is where the archive put it.
            var old = version.Items.Single(f => f.Selected);
            Assert(File.Exists(old.Target) && !File.Exists(old.Entry.Path) && File.Exists(version.Keeper.Entry.Path), "아카이브 실제 이동과 최신 유지");
            foreach (var operation in operations) await s.Files.UndoAsync(operation);
            Assert(File.Exists(old.Entry.Path), "원래 위치 복원");
            // The rescan builds new group objects, so the group is found again by Name.
            var again = (await service.ScanAsync(folder, false, null, default)).Single(g => g.Name == version.Name);
            // Appending to the keeper after the rescan makes the scanned state out of date.
            File.AppendAllText(again.Keeper.Entry.Path, "변경");
            // ArchiveAsync must throw IOException. If it returns normally, the explicit non-IO
            // exception fails the check, and v1 must still be at its original path.
            try { await service.ArchiveAsync(new[] { again }, null, default); throw new Exception("변경된 최신본 허용"); }
            catch (IOException) { Assert(File.Exists(old.Entry.Path), "변경 감지 후 구버전 유지"); }
        });

        await Check("검색 스트리밍 · 첫 결과 즉시 전달·취소·한글 분류·스니펫", async () =>
        {
            var folder = Path.Combine(root, "검색스트리밍");
            Directory.CreateDirectory(folder);
            // Ninety matching names leave plenty of work unfinished when the first result arrives.
            for (var i = 0; i < 90; i++) File.WriteAllText(Path.Combine(folder, $"일치파일_{i:000}.txt"), "본문 " + i);
            var paths = new List<string>();
            using (var cancel = new CancellationTokenSource())
            {
                var stopped = false;
                // The callback records one path and cancels at once; Stream must then throw
                // OperationCanceledException, so a count of exactly 1 shows results are delivered
                // as they are found, not after the whole folder.
                try { await Task.Run(() => NameSearch.Stream("일치파일", new SearchOptions { Root = folder }, s.Files, s.Store, s.Settings, e => { paths.Add(e.Path); cancel.Cancel(); }, null, cancel.Token)); }
                catch (OperationCanceledException) { stopped = true; }
                Assert(stopped && paths.Count == 1, "전체 검색 완료 전 첫 결과 전달과 즉시 중단");
            }
            var p = Path.Combine(folder, "본문.txt");
            // Six hundred filler characters put the marker far from the start, so a snippet that
            // contains it must be cut around the match.
            File.WriteAllText(p, new string('가', 600) + "순차검색표식XYZ 끝");
            await s.Documents.GetAsync(p); var entry = s.Files.Entry(p); entry.Meta.Tags.Add("업무/검토"); s.Store.SaveMeta(entry.Meta);
            Assert((await s.Documents.SearchAsync("순차검색표식XYZ", new SearchOptions { Root = folder }, default)).Single().Snippet.Contains("순차검색표식XYZ"), "일치 위치 주변 스니펫");
            Assert((await s.Documents.SearchAsync("업무/검토", new SearchOptions { Root = folder }, default)).Count == 1, "JSON 한글 태그 검색");
            var otherPath = Path.Combine(folder, "별도본문.txt"); File.WriteAllText(otherPath, "다른 자료"); await s.Documents.GetAsync(otherPath);
            // Both indexed files lack 없는표식, so the negated branch matches both and the OR with the
            // marker still gives 2. Dropping the negation-only branch would give 1.
            Assert((await s.Documents.SearchAsync("-없는표식 OR 순차검색표식XYZ", new SearchOptions { Root = folder }, default)).Count == 2, "음수 조건만 있는 OR 분기 유지");
            // Uppercase Cyrillic text searched in lowercase must match, so case folding cannot be
            // ASCII-only.
            var kor = Path.Combine(folder, "언어.txt"); File.WriteAllText(kor, "ПРИВЕТ"); await s.Documents.GetAsync(kor);
            Assert((await s.Documents.SearchAsync("привет", new SearchOptions { Root = folder }, default)).Count == 1, "비ASCII 대소문자 검색");
        });

        await Check("캡처 편집 · 원본 해상도 주석·크롭·회전·반전·실행 취소", () =>
        {
            // The document is 400×300 and the mark coordinates below are in image pixels.
            var document = new CaptureEditDocument(ColorImage(400, 300, System.Windows.Media.Colors.White));
            document.Add(new CaptureMark("pen", new[] { new System.Windows.Point(20, 20), new System.Windows.Point(180, 20) }, System.Windows.Media.Colors.Red, 6));
            document.Add(new CaptureMark("text", new[] { new System.Windows.Point(30, 60) }, System.Windows.Media.Colors.Black, 4, "검토 완료", 24));
            var exported = document.Export();
            Assert(exported.PixelWidth == 400 && exported.PixelHeight == 300, "원본 해상도");
            // Pixel (80,20) lies on the 6-wide red stroke from (20,20) to (180,20). The stride of
            // 4 covers one pixel, and the check reads byte 2 as red and byte 1 as green, a BGRA
            // layout.
            var pixel = new byte[4]; exported.CopyPixels(new System.Windows.Int32Rect(80, 20, 1, 1), pixel, 4, 0);
            Assert(pixel[2] > 180 && pixel[1] < 100, "실제 펜 픽셀 반영");
            // Cropping 200×150 at (10,10) leaves zero separate marks, so the marks were flattened
            // into the pixels rather than dropped.
            document.Crop(new System.Windows.Rect(10, 10, 200, 150));
            Assert(document.Width == 200 && document.Height == 150 && document.Marks.Count == 0, "크롭에 주석 포함");
            // Rotating swaps the sides: 200×150 becomes 150×200.
            document.Rotate(); Assert(document.Width == 150 && document.Height == 200, "90도 회전");
            // The three undos reverse Flip, Rotate and Crop in that order, returning to 400 wide
            // with both marks.
            document.Flip(); document.Undo(); document.Undo(); document.Undo();
            Assert(document.Width == 400 && document.Marks.Count == 2, "원본·주석 복원");
            // One redo reapplies only the crop, so the width is 200 again.
            document.Redo(); Assert(document.Width == 200, "다시 실행");
            // The region starts at (-180,-80) inside bounds that start at (-200,-100), so it maps
            // to offset (20,20) in the 400×300 image and keeps its 120×90 size.
            var secondary = CaptureRegionPicker.Crop(exported, new Rectangle(-180, -80, 120, 90), new Rectangle(-200, -100, 400, 300));
            Assert(secondary.PixelWidth == 120 && secondary.PixelHeight == 90, "다중 모니터 음수 좌표 영역 선택");
            return Task.CompletedTask;
        });
    }



    private static async Task VerifyParallelFilesAsync(AppServices s, string root)
    {
        await Check("실제 파일 작업 병렬 실행·충돌 경로 대기·대기 중 취소", async () =>
        {
            var source = Path.Combine(root, "병렬파일원본");
            var firstTarget = Path.Combine(root, "병렬파일대상A");
            var otherTarget = Path.Combine(root, "병렬파일대상B");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(firstTarget);
            Directory.CreateDirectory(otherTarget);
            var fileA = Path.Combine(source, "A.txt");
            var fileB = Path.Combine(source, "B.txt");
            var fileC = Path.Combine(source, "C.txt");
            var fileD = Path.Combine(source, "D.txt");
            foreach (var path in new[] { fileA, fileB, fileC, fileD })
                File.WriteAllText(path, "병렬 검증");
            // The release gate lets the Progress handler hold the copy of fileA, and started is
            // signalled once that copy is being held.
            using var release = new ManualResetEventSlim(false);
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<JobProgress> hold = progress => HoldFirstCopy(progress, fileA, started, release);
            s.Files.Progress += hold;
            Task<Operation>? first = null, conflicting = null;
            try
            {
                first = s.Files.ExecuteAsync("copy", new[] { fileA }, firstTarget, "keep");
                // Waits up to 5 s for the first copy to be held before queueing more work.
                await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
                // C targets the same folder as A, so it must wait behind the held copy.
                conflicting = s.Files.ExecuteAsync("copy", new[] { fileC }, firstTarget, "keep");
                using (var cancel = new CancellationTokenSource())
                {
                    // D is also queued on the busy folder and cancelled while waiting; it must
                    // throw OperationCanceledException and D.txt must never appear.
                    var waiting = s.Files.ExecuteAsync("copy", new[] { fileD }, firstTarget, "keep", cancel.Token);
                    cancel.Cancel();
                    try { await waiting; throw new Exception("대기 중 취소 무시"); }
                    catch (OperationCanceledException) { }
                    // B targets a different folder and must finish within 3 s while A and C are
                    // still pending, which proves jobs run in parallel across targets.
                    await s.Files.ExecuteAsync("copy", new[] { fileB }, otherTarget, "keep").WaitAsync(TimeSpan.FromSeconds(3));
                    Assert(File.Exists(Path.Combine(otherTarget, "B.txt")) && !first.IsCompleted && !conflicting.IsCompleted, "다른 대상 작업 병렬 완료·충돌 대상 대기");
                    release.Set();
                    await Task.WhenAll(first, conflicting);
                    Assert(File.Exists(Path.Combine(firstTarget, "A.txt")) && File.Exists(Path.Combine(firstTarget, "C.txt")) && !File.Exists(Path.Combine(firstTarget, "D.txt")), "대기 후 정상 완료·취소된 파일 보존");
                }
            }
            finally
            {
                // Setting the gate again unblocks the held copy if an assertion failed above, so
                // the awaits below cannot hang. The handler is removed so later jobs on s.Files
                // are not held, and errors are swallowed so the first failure is the one reported.
                release.Set();
                s.Files.Progress -= hold;
                if (first != null)
                {
                    try { await first; } catch { }
                }
                if (conflicting != null)
                {
                    try { await conflicting; } catch { }
                }
            }
        });
    }

    private static async Task RunUpdate024UiAsync(MainWindow w, AppServices s, string root, string art)
    {
        await Check("좌우 패널 경로 · 텍스트 선택·복사/붙여넣기·단계 선택·독립 이동", () => OperationDualPanelPlainCaseEntryAsync(w, root, art));
        await Check("AI 상단 아이콘 제거·숨은 탭에서도 등록 상태 즉시 반영", () => OperationPanelScopedAiAndRegistrationGuideAsync(w, root, s));
        await Check("탭 닫기 아이콘·폴더명·폴더 아이콘 중앙 정렬", () => OperationFolderTabCloseAlignmentAsync(w, root, art));
        await Check("홈에서 우측 창·특수 위치 입력·일반 보기 유지", () => OperationFolderCompareHomeTargetAsync(w, root));
        await Check("파일 정리 삭제 계획 · 최신·보호본 제외", () => OperationCleanupRetentionAlreadyVerifiedAsync(w, root, s));
    }

    public static async Task RunWindowLifecycleAsync(MainWindow first, AppServices s)
    {
        // The results are cleared so this run reports only the window checks.
        results.Clear();
        var work = Work(s);
        var left = Path.Combine(work, "창1");
        var right = Path.Combine(work, "창2");
        Directory.CreateDirectory(left);
        Directory.CreateDirectory(right);
        MainWindow? second = null, third = null;
        try
        {
            await Check("새 창 여러 개·독립 경로·첫 창 닫은 뒤 계속 작업", async () =>
            {
                await first.WhenReady;
                // The first window moves to left before opening second with null, so second's
                // location equal to left shows that a new window with no path starts where its
                // opener was.
                await first.NavigateAsync(left, null, true, true);
                second = first.OpenNewWindow(null);
                await second!.WhenReady;
                third = first.OpenNewWindow(right);
                await third!.WhenReady;
                Assert(ExplorerWindows.Count == 3 && second!.PrimaryPane.Location == left && third!.PrimaryPane.Location == right, "세 창 독립 시작");
                // Closing the first window must leave both others visible under OnLastWindowClose,
                // so the app keeps running.
                first.Close();
                await Settle();
                Assert(second!.IsVisible && third!.IsVisible && Application.Current.ShutdownMode == ShutdownMode.OnLastWindowClose, "첫 창 닫아도 다른 창 유지");
                await second.NavigateAsync(right, null, true, true);
                await third.NavigateAsync(left, null, true, true);
                Assert(second.PrimaryPane.Location == right && third.PrimaryPane.Location == left, "계속 탐색");
                // Third is activated before second closes, so the capture target must stay third
                // while the count drops to 1.
                ExplorerWindows.Activate(third);
                second.Close();
                await Settle();
                Assert(ExplorerWindows.Count == 1 && ReferenceEquals(ExplorerWindows.CaptureTarget, third), "닫은 창 이벤트 정리·캡처 대상 유지");
            });
        }
        finally
        {
            // The report is written in finally, so it is produced even when a check throws.
            Report(s, "windows");
        }
    }
}
