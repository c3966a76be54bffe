/*
 * UI-level checks run against a live MainWindow and AppServices: leaving search mode, extracting
 * numbered split archives, and two stability cases about clipboard commands and list edits. Each
 * public runner clears the shared results, waits for the window, builds its own scratch folder
 * under Work(services), runs named Check blocks, then calls Report in a finally block so results
 * are written even when a check throws. The checks inside a runner share state and depend on their
 * order, because later checks reuse the folder, search box and pane state left by earlier ones.
 * The remaining static helpers support assertions and visual-tree lookups.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// Creates three files (two .txt, one .bin) so that restoring the folder listing after a search
    /// can be checked as exactly three entries.
    /// </summary>
    public static async Task RunSearchExitAsync(MainWindow window, AppServices services)
    {
        results.Clear();
        await window.WhenReady;
        string folder = Path.Combine(Work(services), "search-exit211");
        Directory.CreateDirectory(folder);
        string selected = Path.Combine(folder, "needle-a.txt");
        File.WriteAllText(selected, "검색 해제 검증");
        File.WriteAllText(Path.Combine(folder, "second.txt"), "두 번째 문서");
        File.WriteAllText(Path.Combine(folder, "other.bin"), "기타");
        var box = (TextBox)window.FindName("SearchBox");
        var clear = (Button)window.FindName("SearchClearButton211");
        try
        {
            // Before clearing, the search for "needle" should match only needle-a.txt, so the
            // result pane holds one entry and the clear icon is visible.
            await Check("검색 해제 버튼으로 검색어·결과 해제와 원래 폴더·선택 복원", async () =>
            {
                await window.NavigateAsync(folder, null, true, true);
                await window.SelectPathAsync(selected, null);
                box.Text = "needle";
                await window.SearchAsync();
                Assert(window.PrimaryPane.Mode == "search" && window.PrimaryPane.Entries.Count == 1 && clear.IsVisible, "검색 결과와 검색창 해제 아이콘 표시");
                Assert(((Button)window.FindName("SearchExitButton211")).IsVisible, "결과 상단 검색 해제 버튼 표시");
                // Raises Click directly instead of calling ClearSearchAsync, so the button's own
                // handler is what restores the folder and selection.
                clear.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Polls every 20 ms for at most 200 rounds, roughly four seconds, until the
                // asynchronous clear finishes; the next assertion fails if it is still running.
                for (int i = 0; i < 200 && window.IsClearingSearch; i++) await Task.Delay(20);
                Assert(!window.IsClearingSearch && window.PrimaryPane.Mode == "" && window.PrimaryPane.Location == folder && window.PrimaryPane.Entries.Count == 3, "검색 전 폴더 목록 복원");
                Assert(box.Text == "" && !clear.IsVisible && window.PrimaryPane.Selected.Single().Path == selected, "검색어·해제 아이콘 정리와 선택 복원");
            });
            // This check runs in the folder restored by the previous check and searches with only
            // an extension filter and no query text.
            await Check("조건만 지정한 검색도 해제하면 모든 조건이 해제됨", async () =>
            {
                // The extension filter alone must be enough to enter search mode, and clearing
                // must reset the filters as well as the results.
                window.SetSearchFiltersForTests(new SearchOptions { Extension = ".txt" });
                await window.SearchAsync();
                Assert(window.PrimaryPane.Mode == "search" && clear.IsVisible, "조건 검색에서 해제 가능");
                await window.ClearSearchAsync();
                Assert(!SearchFilters.HasFilters(window.CurrentSearchFilters) && window.PrimaryPane.Entries.Count == 3, "검색 조건과 결과 모두 해제");
            });
            await Check("진행 중 검색 해제 후 지연 결과가 폴더 목록을 덮지 않음", async () =>
            {
                // RunContinuationsAsynchronously keeps the test's continuation from running inline
                // inside TrySetResult on the scan's thread.
                var entered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The hook signals that the scan has started, then stays parked until its token is
                // cancelled, so the search cannot finish unless clearing cancels it.
                window.BeforeSearchScan = async ct =>
                {
                    entered.TrySetResult(true);
                    await Task.Delay(Timeout.Infinite, ct);
                };
                try
                {
                    box.Text = "needle";
                    var pending = window.SearchAsync();
                    // The five-second WaitAsync makes the check fail instead of hanging if the
                    // scan never reaches the hook.
                    await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
                    Assert(window.IsSearching, "검색 진행 확인");
                    await window.ClearSearchAsync();
                    await pending;
                    // The short pause gives any late result from the cancelled scan time to reach
                    // the pane, so the assertion would catch it overwriting the restored listing.
                    await Task.Delay(180);
                    Assert(!window.IsSearching && window.PrimaryPane.Mode == "" && window.PrimaryPane.Entries.Count == 3, "중단된 작업의 늦은 결과 차단");
                }
                finally { window.BeforeSearchScan = null; }
            });
            // With split view on, the primary pane searches while the secondary pane is navigated
            // and given a selection afterwards, which also makes it the active pane.
            await Check("좌우 보기에서 검색만 해제하고 다른 패널의 위치·선택 유지", async () =>
            {
                string right = Path.Combine(folder, "right");
                Directory.CreateDirectory(right);
                string file = Path.Combine(right, "right.txt");
                File.WriteAllText(file, "우측 선택 유지");
                window.SetSplit(true, false);
                await window.NavigateAsync(folder, window.PrimaryPane, true, true);
                box.Text = "needle";
                await window.SearchAsync();
                await window.NavigateAsync(right, window.SecondaryPane, true, true);
                await window.SelectPathAsync(file, window.SecondaryPane);
                // Clearing must leave the secondary pane's location, selection and active state as
                // they were.
                await window.ClearSearchAsync();
                Assert(window.PrimaryPane.Mode == "" && window.PrimaryPane.Location == folder, "좌측 검색 목록 해제");
                Assert(window.ActivePane == window.SecondaryPane && window.SecondaryPane.Location == right && window.SecondaryPane.Selected.Single().Path == file, "우측 패널과 선택 보존");
                // Turns split view back off so later runners start from a single pane.
                window.SetSplit(false, true);
            });
            // Catches exceptions the window recorded in LastError without passing them to the test
            // code.
            Assert(window.LastError == null, "검색 해제 중 예외: " + window.LastError);
        }
        finally { Report(services, "search-exit211"); }
    }


    /// <summary>
    /// Deep-copies the options by a JSON round trip with the Store.Json settings, so changing the
    /// copy does not affect the original object.
    /// </summary>
    static SearchOptions SearchClone(SearchOptions value) { return JsonSerializer.Deserialize<SearchOptions>(JsonSerializer.Serialize(value, Store.Json), Store.Json); }
    /// <summary>
    /// Compares path sets without regard to order or case, and the failure message lists only the
    /// file names of each side.
    /// </summary>
    static void SearchAssertPaths(IEnumerable<FileEntry> actual, IEnumerable<string> expected, string message)
    {
        // Both sides are sorted with the same case-insensitive comparer, so SequenceEqual compares
        // the two sets as sets.
        var a = actual.Select(x => x.Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        var b = expected.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        Assert(a.SequenceEqual(b, StringComparer.OrdinalIgnoreCase), message + "\n실제: " + string.Join(" | ", a.Select(Path.GetFileName)) + "\n기대: " + string.Join(" | ", b.Select(Path.GetFileName)));
    }
    /// <summary>
    /// Maps the element's own rectangle into the owner window's coordinates.
    /// </summary>
    static Rect SearchBounds(FrameworkElement element, Window owner) { return element.TransformToAncestor(owner).TransformBounds(new Rect(element.RenderSize)); }

    /// <summary>
    /// Builds a ZIP with one stored 11000-byte entry and splits the bytes into .001 to .003 at
    /// offsets 4100 and 8200. The entry's data therefore crosses both cut points, and extraction
    /// only gives back the payload if the pieces are joined in order.
    /// </summary>
    static async Task CheckSplitArchivesAsync(AppServices services, string root)
    {
        string work = Directory.CreateDirectory(Path.Combine(root, "분할 압축")).FullName;
        string originalZip = Path.Combine(work, "주간 보고.zip");
        // Seed 217 makes the random payload the same on every run.
        byte[] payload = new byte[11000]; new Random(217).NextBytes(payload);
        using (var zip = System.IO.Compression.ZipFile.Open(originalZip, System.IO.Compression.ZipArchiveMode.Create))
        using (var stream = zip.CreateEntry("자료.bin", System.IO.Compression.CompressionLevel.NoCompression).Open()) stream.Write(payload);
        byte[] zipBytes = File.ReadAllBytes(originalZip);
        string first = Path.Combine(work, "주간 보고.zip.001"), second = Path.Combine(work, "주간 보고.zip.002"), third = Path.Combine(work, "주간 보고.zip.003");
        File.WriteAllBytes(first, zipBytes[..4100]); File.WriteAllBytes(second, zipBytes[4100..8200]); File.WriteAllBytes(third, zipBytes[8200..]);
        string output = Path.Combine(work, "번호 추출");
        await Check("번호형 ZIP: 중간 조각에서 목록과 압축 해제", async () =>
        {
            // A name like "report.zip.002" counts as a split piece, but a bare ".002" file does
            // not.
            Assert(ArchiveListing.IsSupportedPath(second) && !ArchiveListing.IsSupportedPath(Path.Combine(work, "일반.002")), "분할 형식만 선택");
            var listing = await ArchiveListing.ReadAsync(second, default, 25000);
            Assert(listing.Format.Contains("분할 3개") && listing.EntryCount == 1, "전체 분할 표시");
            Assert(MainWindow.ArchiveBaseName(second) == "주간 보고", "묶음 이름으로 결과 폴더 제안");
            var extracted = await services.Files.ExtractFilesAsync(second, output, null, default);
            // ArchiveResult picks the operation's extract destination, and a byte-for-byte match
            // proves that data spanning the piece boundaries came back intact.
            Assert(File.ReadAllBytes(Path.Combine(ArchiveResult(extracted, "extract"), "자료.bin")).SequenceEqual(payload), "경계에 걸친 파일의 내용");
            Assert(File.Exists(first) && File.Exists(second) && File.Exists(third), "압축 조각 유지");
        });
        await Check("누락된 중간 조각과 취소 시 추출 결과 없음", async () =>
        {
            File.Delete(second);
            string rejected = Path.Combine(work, "누락 검증");
            // The InvalidOperationException thrown after a successful extraction is not caught by
            // the InvalidDataException handler, so accepting a broken set fails the check.
            try { await services.Files.ExtractFilesAsync(first, rejected, null, default); throw new InvalidOperationException("누락된 조각을 수락했습니다."); }
            catch (InvalidDataException ex) { Assert(ex.Message.Contains("누락된 조각 번호: 2"), "빠진 번호 안내"); }
            finally { File.WriteAllBytes(second, zipBytes[4100..8200]); }
            File.Delete(third);
            try { await services.Files.ExtractFilesAsync(second, rejected, null, default); throw new InvalidOperationException("마지막 조각 없이 추출했습니다."); }
            catch (InvalidDataException ex) { Assert(ex.Message.Contains("마지막 조각"), "마지막 조각 누락 안내"); }
            finally { File.WriteAllBytes(third, zipBytes[8200..]); }
            // A failed extraction must leave neither the destination nor any
            // ".aiexplorer-extract-*" work folder behind.
            Assert(!Directory.Exists(rejected) && !Directory.EnumerateFileSystemEntries(work, ".aiexplorer-extract-*").Any(), "실패 시 공개 결과와 임시 폴더 없음");
            using var cancellation = new CancellationTokenSource();
            // The token is cancelled before the call, so extraction has to stop without creating
            // the destination.
            cancellation.Cancel();
            try { await services.Files.ExtractFilesAsync(second, rejected, null, cancellation.Token); throw new InvalidOperationException("취소되지 않았습니다."); }
            catch (OperationCanceledException) { }
            Assert(!Directory.Exists(rejected), "취소 후 폴더 없음");
        });
        // The same numbered-piece handling is checked for 7z: the embedded archive is cut at byte
        // 50, and extraction starts from the second piece.
        await Check("번호형 7z: 뒤쪽 조각을 선택해 전체 추출", async () =>
        {
            byte[] data = Convert.FromBase64String("N3q8ryccAAOpCVKfEQAAAAAAAABuAAAAAAAAAFUHKikAMxpLeBPqtRo2oF///kXgAAEEBgABCREABwsBAAEjAwEBBV0AAIAADAcACAoB7kDlBQAABQERGQBmAGkAeAB0AHUAcgBlAC4AdAB4AHQAAAAUCgEA8020LmJz3QESCgEA8020LmJz3QETCgEA8020LmJz3QEVBgEAIIC2gQAA");
            File.WriteAllBytes(Path.Combine(work, "분할.7z.001"), data[..50]);
            string input = Path.Combine(work, "분할.7z.002"); File.WriteAllBytes(input, data[50..]);
            var result = await services.Files.ExtractFilesAsync(input, Path.Combine(work, "7z 추출"), null, default);
            Assert(File.ReadAllText(Path.Combine(ArchiveResult(result, "extract"), "fixture.txt")) == "fixture", "7z 본문 확인");
        });

        // These sets run only when the environment variable points to a folder of real
        // multi-volume archives; otherwise the method returns here.
        string? fixtures = Environment.GetEnvironmentVariable("AIEXPLORER_SPLIT_TEST_FIXTURES");
        if (string.IsNullOrEmpty(fixtures)) return;
        (string stem, string select, string pattern, string last)[] sets = [
            ("Infozip.nocomp.multi", ".z01", ".*", ".zip"),
            ("WinZip26.nocomp.multi", ".zip", ".*", ".z01"),
            ("Rar.multi", ".part03.rar", ".part*.rar", ".part06.rar"),
            ("Rar5.multi", ".part04.rar", ".part*.rar", ".part06.rar"),
            ("Rar2.multi", ".r00", ".*", ".r05")];
        foreach (var set in sets) await Check("실제 분할 " + set.stem + ": 미리보기와 압축 풀기", async () =>
        {
            string directory = Directory.CreateDirectory(Path.Combine(work, set.stem)).FullName;
            // Copies only pieces the listing code accepts and skips .zipx files, so each set is
            // tested in its own folder.
            foreach (string source in Directory.EnumerateFiles(fixtures, set.stem + set.pattern).Where(path => ArchiveListing.IsSupportedPath(path) && !Path.GetFileName(path).Contains(".zipx", StringComparison.OrdinalIgnoreCase)).ToArray())
                File.Copy(source, Path.Combine(directory, Path.GetFileName(source)));
            string input = Path.Combine(directory, set.stem + set.select);
            // Snapshots the source folder so the check can confirm that extraction left every
            // piece unchanged.
            string[] before = ArchiveTree(directory);
            var preview = await ArchiveListing.ReadAsync(input, default, 25000);
            Assert(preview.Format.Contains("분할") && preview.EntryCount > 0, "분할 목록");
            var operation = await services.Files.ExtractFilesAsync(input, Path.Combine(work, set.stem + " 추출"), null, default);
            Assert(ArchiveTree(ArchiveResult(operation, "extract")).Any(item => item.StartsWith("F:", StringComparison.Ordinal)), "실제 본문 확인");
            Assert(before.SequenceEqual(ArchiveTree(directory)), "모든 원본 조각의 해시 보존");
            // Undo must remove the extracted folder recorded as the first operation item's
            // destination.
            await services.Files.UndoAsync(operation, default);
            Assert(!Directory.Exists(operation.Items[0].To), "분할 해제 실행 취소");
            string? afterLast = Path.Combine(directory, set.stem + set.last);
            // Returning here ends only the current set's check, when there is no separate piece to
            // delete.
            if (!File.Exists(afterLast) || afterLast == input) return;
            File.Delete(afterLast); string incomplete = Path.Combine(work, set.stem + " 불완전");
            try { await services.Files.ExtractFilesAsync(input, incomplete, null, default); throw new InvalidOperationException("누락된 조각을 수락했습니다."); }
            catch (InvalidDataException) { }
            Assert(!Directory.Exists(incomplete), "필수 조각 없이 결과 미공개");
        });
    }

    /// <summary>
    /// Preview is turned off before the checks run, and both checks use files under the
    /// stability213 folder.
    /// </summary>
    public static async Task RunStabilityAsync(MainWindow window, AppServices services)
    {
        results.Clear();
        await window.WhenReady; window.SetPreview(false);
        string root = Path.Combine(Work(services), "stability213"); Directory.CreateDirectory(root);
        try
        {
            await Check("경로 텍스트 명령은 파일 복사로 가로채지 않음", async () =>
            {
                var left = Path.Combine(root, "left"); var right = Path.Combine(root, "right"); Directory.CreateDirectory(left); Directory.CreateDirectory(right);
                string file = Path.Combine(left, "selected.txt"); File.WriteAllText(file, "file copy must not replace path text");
                window.SetSplit(true, false); await window.NavigateAsync(left, window.PrimaryPane, true, true); await window.NavigateAsync(right, window.SecondaryPane, true, true);
                await window.SelectPathAsync(file, window.PrimaryPane);
                // The address-box text is selected while keyboard focus moves to the file grid, so
                // a command routed by focus would reach the file selection instead of the box.
                var box = window.SecondaryPane.AddressBar.Input; box.Text = right; box.SelectAll(); window.PrimaryPane.GridView.Focus();
                // The command is executed with the address box as its target, so it must copy the
                // box text and not the selected file.
                ApplicationCommands.Copy.Execute(null, box);
                Assert(Clipboard.ContainsText() && Clipboard.GetText() == right, "파일 선택과 관계없이 명령 대상 텍스트 복사");
                Clipboard.SetText(left); ApplicationCommands.Paste.Execute(null, box);
                Assert(box.Text == left && File.Exists(file), "명령 대상 텍스트 붙여넣기·파일 유지");
                window.SetSplit(false, true); await window.NavigateAsync(left, null, true, true);
            });
            await Check("편집 트랜잭션 중 스트리밍 목록 갱신·정렬 충돌 방지", async () =>
            {
                var pane = window.PrimaryPane; string a = Path.Combine(root, "a.txt"), b = Path.Combine(root, "b.txt"); File.WriteAllText(a, "a"); File.WriteAllText(b, "b");
                var first = services.Files.Entry(a); var newer = services.Files.Entry(b); pane.SetEntries(new[] { first }, false);
                var view = (System.Windows.Data.ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(pane.Entries);
                // EditItem opens an edit transaction on the view; appending streamed results and
                // applying the view during it must not change the sort, which waits until the edit
                // ends.
                var sort = view.CustomSort; view.EditItem(first); pane.AppendSearchResults(new[] { newer }); pane.ApplyView();
                Assert(view.IsEditingItem && view.CustomSort == sort && pane.Entries.Any(x => x.Path == b), "편집을 유지하며 새 항목을 추가하고 정렬은 지연");
                view.CommitEdit(); pane.ApplyView(); Assert(!view.IsEditingItem && pane.Entries.Count == 2, "편집 후 정상 보기 적용");
                // Gives the async lambda an await, since its body is otherwise synchronous.
                await Task.CompletedTask;
            });
            Assert(window.LastError == null, "안정성 UI 예외: " + window.LastError);
        }
        finally { Report(services, "stability213"); }
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer, including the
    /// starting element itself, or null if there is none.
    /// </summary>
    static ScrollViewer? SwapScroll(DependencyObject parent)
    {
        if (parent is ScrollViewer direct) return direct;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var found = SwapScroll(VisualTreeHelper.GetChild(parent, i));
            if (found != null) return found;
        }
        return null;
    }


}
