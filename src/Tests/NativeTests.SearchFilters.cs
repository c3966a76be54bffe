/*
 * Runs one end-to-end check of filtered search against fixture files written under the configured
 * local root, then drives eight sub-checks in a fixed order. The order matters because all the
 * sub-checks share the same files, the same window and the same criteria. Name search goes through
 * NameSearch.Stream and body search through s.Documents.SearchAsync. The window path sets filters
 * with SetSearchFiltersForTests and SearchAsync, then reads the pane entries. Later sub-checks
 * also add files, change saved searches and move panes, so each one renavigates before it asserts.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    static async Task Search026(MainWindow w, AppServices s)
    {
        // The root is resolved from the stored settings. Without a backing folder no fixture can
        // be written, so the check stops here rather than searching an unknown place.
        string rootPath = s.Settings.LocalBackingRoot(s.Settings.Get().RootPath);
        if (string.IsNullOrWhiteSpace(rootPath)) { throw new InvalidOperationException("filter test root missing"); }
        // The verbatim prefix is stripped so that paths built here compare equal to the entry
        // paths and parent folders that searches return, as the Path.GetDirectoryName check
        // further down needs.
        string root = LongPath.RemoveVerbatim(Path.GetFullPath(rootPath));
        var to = new DateTime(2026, 8, 14);
        var wrongStart = new DateTime(2025, 8, 10);
        var endDate = new DateTime(2026, 8, 17);
        var from = new DateTime(2026, 8, 10);
        // The fixture files probe each bound. The first three use the to date and a size inside
        // the range, and they are the expected matches. The nested one is reachable only through
        // recursion.
        string nested = Search026File(root, "회의록/상세/채용보고서.txt", 300, to);
        // At 100 bytes this file sits exactly on MinBytes, so the expected results prove the lower
        // size bound is inclusive.
        string start = Search026File(root, "시작경계026.txt", 100, to);
        // This file is modified on endDate, which is also ToModified, so its presence proves the
        // upper date bound is inclusive.
        string end = Search026File(root, "끝경계026.txt", 200, endDate);
        // 99 bytes falls one below MinBytes 100, and 701 bytes falls one above MaxBytes 700. Both
        // must be excluded.
        Search026File(root, "너무작음026.txt", 99, to);
        Search026File(root, "너무큼026.txt", 701, to);
        // Modified a year before from, so the date filter alone must drop it.
        Search026File(root, "날짜아님026.txt", 300, wrongStart);
        Search026File(root, "형식아님026.md", 300, to);
        // Lives under _Archive, so it appears only when IncludeArchives is turned on.
        string archived = Search026File(root, "_Archive/감사로그026 교육.txt", 300, to);
        // A plain folder that only the folder-kind search should return.
        string sub = Directory.CreateDirectory(Path.Combine(root, "폴더명026")).FullName;
        Search026File(root, "picture.JPG", 300, to, false);
        Search026File(root, "image026.JPG!", 300, to, false);
        string nameOnly = Search026File(root, "NAMEONLY026-본문없음.txt", 300, to, false);
        // The same term is planted in exactly one place per file: the name of nameOnly and the
        // body of bodyOnly. This lets each query target be checked in isolation.
        string bodyOnly = Search026File(root, "본문전용026.txt", 300, to, false, "BODYONLY026 ");
        string noteOnly = Search026File(root, "메모전용026.txt", 300, to, false);
        // Shared criteria for most sub-checks. Every filter is active at once: recursive scope,
        // archives excluded, files only, a size range of 100 to 700, a modified range and a tag.
        var criteria = new SearchOptions { Root = root, QueryTarget = "all", Recursive = true, IncludeArchives = false, EntryKind = "files", ExtensionSelections = new List<FormatSelection> { new FormatSelection { Value = "TXT" }, new FormatSelection { Value = "txt" }, new FormatSelection { Value = ".md" } }, Extension = "*", MinBytes = 100, MaxBytes = 700, FromModified = from, ToModified = endDate, Tag = "회의" };
        // Collects name-search hits through the row callback and returns them only after Stream
        // has finished on a pool thread.
        async Task<List<FileEntry>> searchName(string query, SearchOptions options)
        {
            var rows = new List<FileEntry>();
            await Task.Run(() => NameSearch.Stream(query, options, s.Files, s.Store, s.Settings, rows.Add));
            return rows;
        }
        async Task assertConditionedOutputs()
        {
            // An empty query with filters only must still return exactly the three
            // boundary-satisfying files.
            SearchAssertPaths(await searchName("", criteria), new[] { start, end, nested }, "이름/분류 검색 복합 조건");
            // Body search gets a copy, so changing QueryTarget does not leak into the shared
            // criteria that later sub-checks reuse.
            var bodyOptions = SearchClone(criteria);
            bodyOptions.QueryTarget = "body";
            var bodyRows = await s.Documents.SearchAsync("COMMON026", bodyOptions);
            SearchAssertPaths(bodyRows, new[] { start, end, nested }, "본문 검색도 같은 조건 적용");
            // Every body hit must carry its Hit evidence.
            Assert(bodyRows.All(e => e.Hit is not null) && SearchFilters.Extensions(criteria.Extension).Length == 2, "본문 근거와 확장자 중복 제거");
            // Navigating to root and selecting start gives the window a current location, because
            // the UI criteria below leave Root empty.
            await w.NavigateAsync(root, w.PrimaryPane, true, true);
            await w.SelectPathAsync(start, w.PrimaryPane);
            var uiCriteria = SearchClone(criteria);
            uiCriteria.Root = "";
            w.SetSearchFiltersForTests(uiCriteria);
            w.SetSearchQuery("");
            await w.SearchAsync();
            SearchAssertPaths(w.PrimaryPane.Entries, new[] { start, end, nested }, "조건만으로 실제 화면 검색");
            Assert(w.PrimaryPane.Mode == "search" && ((UIElement)w.FindName("SearchFilterBar")).Visibility == Visibility.Visible, "검색 모드와 적용 조건 표시");
            // The window merges name and body results. The three paths must appear once each under
            // a case-insensitive comparison, with no duplicates from the two engines.
            Assert(w.PrimaryPane.Entries.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 3, "이름과 본문 결과 중복 없음");
        }
        async Task assertScopesAndDirectionality()
        {
            var shallow = SearchClone(criteria);
            // Turning off recursion drops nested, which sits two folders down, and leaves only the
            // direct children start and end.
            shallow.Recursive = false;
            SearchAssertPaths(await searchName("", shallow), new[] { start, end }, "현재 폴더 직접 파일만");
            shallow.QueryTarget = "body";
            SearchAssertPaths(await s.Documents.SearchAsync("COMMON026", shallow), new[] { start, end }, "본문도 현재 폴더만");
            var include = SearchClone(criteria);
            include.IncludeArchives = true;
            // With archives included, the _Archive file joins the three usual matches for both
            // engines.
            SearchAssertPaths(await searchName("", include), new[] { start, end, nested, archived }, "_Archive 포함 선택");
            include.QueryTarget = "body";
            SearchAssertPaths(await s.Documents.SearchAsync("COMMON026", include), new[] { start, end, nested, archived }, "본문도 _Archive 포함 선택");
            var folders = new SearchOptions { Root = root, EntryKind = "folders", Recursive = false };
            SearchAssertPaths(await searchName("", folders), new[] { sub }, "폴더만 검색");
            // A folder-only search must get nothing from the document engine, because documents
            // are files.
            Assert((await s.Documents.SearchAsync("COMMON026", folders)).Count == 0, "폴더만 검색에 문서 행 추가 안 함");
            var files = new SearchOptions { Root = root, EntryKind = "files", Recursive = false };
            var folderRows = await searchName("", files);
            // A shallow files-only search must return something, and every row must be a
            // non-directory whose parent is exactly root. This is why root had its verbatim prefix
            // removed.
            Assert(folderRows.Count > 0 && folderRows.All(e => !e.IsDirectory && Path.GetDirectoryName(e.Path) == root), "파일만 검색은 폴더·자손 제외");
        }
        async Task assertTargets()
        {
            var nameTarget = new SearchOptions { Root = root, QueryTarget = "name", EntryKind = "files" };
            var bodyTarget = new SearchOptions { Root = root, QueryTarget = "body", EntryKind = "files" };
            var allTarget = new SearchOptions { Root = root, QueryTarget = "all", EntryKind = "files" };
            SearchAssertPaths(await searchName("NAMEONLY026", nameTarget), new[] { nameOnly }, "파일명 일치");
            // Under the name target, terms that exist only in a body or a note must find nothing.
            Assert((await searchName("BODYONLY026", nameTarget)).Count == 0 && (await searchName("NOTEONLY026", nameTarget)).Count == 0, "파일명만은 본문·메모 제외");
            SearchAssertPaths(await s.Documents.SearchAsync("BODYONLY026", bodyTarget), new[] { bodyOnly }, "본문 일치");
            Assert((await s.Documents.SearchAsync("NAMEONLY026", bodyTarget)).Count == 0 && (await s.Documents.SearchAsync("NOTEONLY026", bodyTarget)).Count == 0, "본문만은 파일명·메모 제외");
            // Each engine is handed a target that belongs to the other engine, and it must return
            // no rows instead of answering anyway.
            Assert((await s.Documents.SearchAsync("BODYONLY026", nameTarget)).Count == 0 && (await searchName("NAMEONLY026", bodyTarget)).Count == 0, "사용하지 않는 검색 엔진은 결과를 추가하지 않음");
            // The all target must also reach notes, so a note-only term finds its file through the
            // name search path.
            SearchAssertPaths(await searchName("NOTEONLY026", allTarget), new[] { noteOnly }, "전체 대상은 메모 포함");
        }
        async Task assertReady()
        {
            // GetAsync is awaited for this file only, so it is the one document expected to be
            // ready. The fresh file below is never processed.
            string ready = Search026File(root, "준비상태026-ready.txt", 160, to, false, "PREPARED026 ");
            await s.Documents.GetAsync(ready);
            string fresh = Search026File(root, "준비상태026-fresh.txt", 160, to, false, "PREPARED026 ");
            string failed = Search026File(root, "준비상태026-failed.txt", 160, to, false, "PREPARED026 ");
            string unsupported = Search026File(root, "준비상태026-unsupported.bin", 160, to, false, "PREPARED026 ");
            // The failed and unsupported files get stored records with a current fingerprint and a
            // segment that contains the term. Status alone must then keep them out of body
            // results.
            foreach (var (path, status) in new[] { (failed, "failed"), (unsupported, "unsupported") })
            {
                s.Store.SaveDocument(new DocumentData { Path = path, Fingerprint = DocumentService.Fingerprint(path), Status = status, Segments = [new Segment { Id = "S1", Text = "PREPARED026", Label = "본문" }] });
            }
            var readyTarget = new SearchOptions { Root = root, QueryTarget = "body", EntryKind = "files" };
            SearchAssertPaths(await s.Documents.SearchAsync("PREPARED026", readyTarget), new[] { ready }, "미준비·실패·미지원 상태는 본문 결과 제외");
            var nameReady = new SearchOptions { Root = root, QueryTarget = "name", EntryKind = "files" };
            // Name search ignores document status, so all four preparation-state files match by
            // name.
            SearchAssertPaths(await searchName("준비상태026", nameReady), new[] { ready, fresh, failed, unsupported }, "파일명 검색은 준비 상태와 무관");
            await w.NavigateAsync(root, w.PrimaryPane, true, true);
            await w.SelectPathAsync(start, w.PrimaryPane);
            // Root "*" selects the whole prepared scope in the window. Even there, only the ready
            // document may come back.
            w.SetSearchFiltersForTests(new SearchOptions { Root = "*", QueryTarget = "body", EntryKind = "files" });
            w.SetSearchQuery("PREPARED026");
            await w.SearchAsync();
            SearchAssertPaths(w.PrimaryPane.Entries, new[] { ready }, "준비된 전체 범위에서도 ready 본문만");
        }
        async Task assertUiPersistenceAndReset()
        {
            await w.NavigateAsync(root, w.PrimaryPane, true, true);
            await w.SelectPathAsync(start, w.PrimaryPane);
            var uiCriteria = SearchClone(criteria);
            uiCriteria.Root = "";
            w.SetSearchFiltersForTests(uiCriteria);
            w.SetSearchQuery("COMMON026");
            await w.SearchAsync();
            // The applied filters are serialized while a query is active. Clearing the query and
            // searching again must leave the same JSON.
            string serialized = System.Text.Json.JsonSerializer.Serialize(w.CurrentSearchFilters, Store.Json);
            w.SetSearchQuery("");
            await w.SearchAsync();
            Assert(System.Text.Json.JsonSerializer.Serialize(w.CurrentSearchFilters, Store.Json) == serialized, "검색어를 비워도 적용 필터 유지");
            SearchAssertPaths(w.PrimaryPane.Entries, new[] { start, end, nested }, "빈 검색어에서 필터 검색 유지");
            // A saved search in the older shape has no EntryKind, QueryTarget or size fields and a
            // single dotted extension. Deserializing it must fill the defaults "all", "all", null
            // and null, and reduce ".txt" to "txt".
            var legacy = System.Text.Json.JsonSerializer.Deserialize<SearchPreset>("{\"Name\":\"이전 저장검색\",\"Query\":\"회의\",\"Options\":{\"Root\":\"\",\"Recursive\":true,\"Extension\":\".txt\",\"Tag\":\"업무\"}}", Store.Json);
            Assert(legacy!.Options.EntryKind == "all" && legacy.Options.QueryTarget == "all" && !legacy.Options.MinBytes.HasValue && !legacy.Options.MaxBytes.HasValue
                && SearchFilters.Extensions(legacy.Options.Extension).SequenceEqual(new[] { "txt" }), "구버전 JSON 기본값과 단일 확장자 호환");
            // The user's saved searches are read first and written back in the finally block, so
            // the round-trip test never leaves them replaced.
            var searches = s.Store.Get<List<SearchPreset>>("searches", []);
            try
            {
                s.Store.Set("searches", new List<SearchPreset> { legacy, new SearchPreset { Name = "복합조건026", Query = "", Options = uiCriteria } });
                var loaded = s.Store.Get<List<SearchPreset>>("searches", []);
                // After a round trip through the store, the new preset's options must serialize
                // identically to the originals, and the older preset must keep its tag.
                Assert(loaded.Count == 2 && System.Text.Json.JsonSerializer.Serialize(loaded[1].Options, Store.Json) == System.Text.Json.JsonSerializer.Serialize(uiCriteria, Store.Json) && loaded[0].Options.Tag == "업무", "복합 조건과 이전 검색 저장·읽기");
            }
            finally { s.Store.Set("searches", searches); }
            await w.ResetSearchFiltersAsync();
            // Resetting must clear every filter, hide the filter bar and leave search mode
            // together.
            Assert(!SearchFilters.HasFilters(w.CurrentSearchFilters) && ((UIElement)w.FindName("SearchFilterBar")).Visibility == Visibility.Collapsed && w.PrimaryPane.Mode != "search", "조건 초기화 시 일반 폴더 화면 복귀");
        }
        async Task assertDialog()
        {
            // The dialog is opened on an empty SearchOptions, and the tag list is supplied
            // directly. The fixed width gives the layout checks below stable geometry.
            var dialog = new SearchFilterDialog(w, new SearchOptions(), new[] { "업무/설계", "별도" }) { Width = 550 };
            try
            {
                dialog.Show();
                await Settle();
                Assert(ReferenceEquals(dialog.Owner, w) && dialog.ApplyButton.IsVisible, "현재 탐색기 소유 필터 창");
                // Choosing the second scope must force recursion on and lock the checkbox.
                // Switching back to the first scope reenables the rest of the test's edits.
                dialog.ScopeChoice.SelectedIndex = 1;
                Assert(dialog.RecursiveBox.IsChecked == true && !dialog.RecursiveBox.IsEnabled, "전체 준비 범위는 재귀 검색");
                dialog.ScopeChoice.SelectedIndex = 0;
                dialog.KindChoice.SelectedIndex = 1;
                dialog.TargetChoice.SelectedIndex = 2;
                // This mixes case, a wildcard, leading dots and both separators. After parsing,
                // the three tokens must collapse to two distinct extensions, as the Length check
                // below requires.
                dialog.ExtensionsBox.Text = "*.TXT, .md; txt";
                dialog.UnitChoice.SelectedIndex = 1;
                // With the second unit selected, a minimum of 2 above a maximum of 1 must fail,
                // and the error must mention the minimum.
                dialog.MinSizeBox.Text = "2"; dialog.MaxSizeBox.Text = "1";
                Assert(!dialog.TryBuild(out _, out string error) && error.Contains("최소"), "역전된 크기 범위 거부");
                dialog.MinSizeBox.Text = "-1";
                Assert(!dialog.TryBuild(out _, out error) && error.Length > 0, "음수 크기 거부");
                dialog.MinSizeBox.Text = "1"; dialog.MaxSizeBox.Text = "2";
                // The dates are deliberately swapped, so from is later than to, and the build must
                // fail with a date error.
                dialog.FromDate.SelectedDate = to; dialog.ToDate.SelectedDate = from;
                Assert(!dialog.TryBuild(out _, out error) && error.Contains("날짜"), "역전 날짜 거부");
                dialog.FromDate.SelectedDate = from; dialog.ToDate.SelectedDate = to;
                // The decimals are formatted with the current culture so that the dialog parses
                // them with the separator it expects.
                dialog.MinSizeBox.Text = 0.125m.ToString(System.Globalization.CultureInfo.CurrentCulture);
                dialog.MaxSizeBox.Text = 0.5m.ToString(System.Globalization.CultureInfo.CurrentCulture);
                dialog.TagBox.Text = "업무/설계";
                dialog.RecursiveBox.IsChecked = true;
                // The second unit must scale by 1024, so 0.125 becomes 128 bytes and 0.5 becomes
                // 512 bytes.
                Assert(dialog.TryBuild(out var built, out error) && built.MinBytes == 128 && built.MaxBytes == 512
                    && built.QueryTarget == "body" && built.EntryKind == "files" && built.Tag == "업무/설계"
                    && SearchFilters.Extensions(built.Extension).Length == 2, "KB 환산·대상·형식·태그 적용");
                // Layout is settled and forced before the bounds are measured. Otherwise the boxes
                // could still report zero or stale sizes.
                await Settle();
                dialog.UpdateLayout();
                var minBounds = SearchBounds(dialog.MinSizeBox, dialog);
                var maxBounds = SearchBounds(dialog.MaxSizeBox, dialog);
                Assert(!minBounds.IntersectsWith(maxBounds) && minBounds.Width > 0 && maxBounds.Width > 0, "최소·최대 크기 입력 영역 겹침 없음");
                Assert(!SearchBounds(dialog.FromDate, dialog).IntersectsWith(SearchBounds(dialog.ToDate, dialog)), "날짜 입력 영역 겹침 없음");
                string screenshots = Path.Combine(s.DataRoot, "screenshots");
                Directory.CreateDirectory(screenshots);
                // A screenshot of the validated dialog is written under the data root's
                // screenshots folder.
                CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(dialog).Handle), screenshots, "search-filter-조건과입력검증", "png", false);
                // A Click event is raised directly on Apply, which must store the built result and
                // close the dialog. The finally block closes the dialog only if it is still
                // visible.
                dialog.ApplyButton.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                Assert(dialog.Result is { MinBytes: 128, QueryTarget: "body" } && !dialog.IsVisible, "적용 버튼이 검증된 조건 반환 후 닫기");
            }
            finally { if (dialog.IsVisible) { dialog.Close(); } }
        }
        async Task assertRightPaneResults()
        {
            w.SetSplit(false, true);
            await w.NavigateAsync(root, w.PrimaryPane, true, true);
            await w.SelectPathAsync(start, w.PrimaryPane);
            var uiCriteria = SearchClone(criteria);
            uiCriteria.Root = "";
            w.SetSearchFiltersForTests(uiCriteria);
            w.SetSearchQuery("");
            await w.SearchAsync();
            var snapshot = w.PrimaryPane.Entries.ToArray();
            string mode = w.PrimaryPane.Mode;
            string location = w.PrimaryPane.Location;
            FileEntry nestedEntry = snapshot.Single(e => e.Path == nested);
            // The snapshot taken before this call lets the check prove that revealing never
            // rebuilds the left results. The same objects, count, mode and location must remain.
            await w.RevealInRightPaneAsync(nestedEntry, w.PrimaryPane);
            // The right pane was hidden by SetSplit. Revealing must show it on the file's real
            // parent folder with only that file selected.
            Assert(w.SecondaryPane.Visibility == Visibility.Visible && w.SecondaryPane.Location == Path.GetDirectoryName(nested) && w.SecondaryPane.Selected.Count == 1 && w.SecondaryPane.Selected[0].Path == nested,
                "숨겨진 오른쪽 창을 열고 실제 부모 폴더와 파일 선택");
            Assert(w.PrimaryPane.Mode == mode && w.PrimaryPane.Location == location && w.PrimaryPane.Entries.Count == snapshot.Length
                && w.PrimaryPane.Entries.Zip(snapshot).All(pair => ReferenceEquals(pair.First, pair.Second)), "왼쪽 검색 결과 객체·행·모드·위치 유지");
            // A folder entry is revealed by opening its parent, root, and selecting the folder
            // itself.
            await w.RevealInRightPaneAsync(s.Files.Entry(sub)!, w.PrimaryPane);
            Assert(w.SecondaryPane.Location == root && w.SecondaryPane.Selected.Single().Path == sub, "폴더 항목은 부모에서 해당 폴더 선택");
            // The same folder is revealed again while the right pane already shows root. The
            // selection must still land on it, and the left rows must be unchanged.
            await w.RevealInRightPaneAsync(s.Files.Entry(sub)!, w.PrimaryPane);
            Assert(w.SecondaryPane.Selected.Single().Path == sub && w.PrimaryPane.Entries.Select(e => e.Path).SequenceEqual(snapshot.Select(e => e.Path)), "이미 열린 오른쪽 폴더에서도 반복 선택 정상");
        }
        async Task assertSourceResultReveal()
        {
            // This time the search runs in the secondary pane, so revealing starts from the right
            // side.
            await w.NavigateAsync(root, w.SecondaryPane, true, true);
            await w.SelectPathAsync(start, w.SecondaryPane);
            var uiCriteria = SearchClone(criteria);
            uiCriteria.Root = "";
            w.SetSearchFiltersForTests(uiCriteria);
            w.SetSearchQuery("");
            await w.SearchAsync();
            await w.SelectPathAsync(nested, w.SecondaryPane);
            var rows = w.SecondaryPane.Entries.ToArray();
            FileEntry nestedEntry = rows.Single(e => e.Path == nested);
            await w.RevealInRightPaneAsync(nestedEntry, w.SecondaryPane);
            // The right pane's result objects must move to the left pane by reference and stay in
            // search mode, while the right pane navigates to nested's parent folder.
            Assert(w.PrimaryPane.Mode == "search" && w.PrimaryPane.Entries.Count == rows.Length && w.PrimaryPane.Entries.Zip(rows).All(pair => ReferenceEquals(pair.First, pair.Second)), "오른쪽 검색 결과 객체를 왼쪽에 보존");
            Assert(w.SecondaryPane.Location == Path.GetDirectoryName(nested) && w.SecondaryPane.Selected.Single().Path == nested, "오른쪽 원래 폴더와 파일 선택");
        }
        // The sub-checks run in this fixed order and share the fixture files and window state. For
        // example, assertReady adds files under root before the later UI searches run.
        await assertConditionedOutputs();
        await assertScopesAndDirectionality();
        await assertTargets();
        await assertReady();
        await assertUiPersistenceAndReset();
        await assertDialog();
        await assertRightPaneResults();
        await assertSourceResultReveal();
    }
}
