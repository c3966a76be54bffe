/*
 * The main window's remaining commands: starting and tearing down the window, the clipboard,
 * delete, undo, favourite and cross-pane commands, the file panes' context actions, tag and note
 * editing, opening an AI answer's source and screen capture, with the toolbar handlers that start
 * them. The small helpers here refresh panes that show a folder, keep the operations ledger, track
 * viewer windows and serve the status bar's job controls.
 */
using System.Diagnostics;
using System.Windows;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer;

public partial class MainWindow
{
    /// <summary>
    /// Runs once the window has loaded. ready is set before the first tab and load, and WhenReady
    /// completes once that first attempt ends, failed or not. Activation afterwards moves the
    /// capture hotkey here and picks up settings and keys changed elsewhere.
    /// </summary>
    async Task WarmupAsync(string initialLocation)
    {
        ready = true;
        AddTab(initialLocation, false);
        // The unsplit right pane rests at home, as RestoreSessionAsync leaves it, so SetSplit loads it.
        RightPane.Location = "home";
        Activated += (_, _) => { ExplorerWindows.Activate(this); services.Credentials.Refresh(); services.ReloadSettings(); UpdateAiStatus(); };
        // Loaded comes after the window's first activation, which the handler above missed.
        if (IsActive) ExplorerWindows.Activate(this);
        await Safe(async () => { BuildTree(); await RunInitialNavigationAsync(initialLocation); SetPreview(services.Settings.PreviewVisible); UpdateAiStatus(); });
        initialized.TrySetResult(true);
    }

    /// <summary>
    /// Runs when the window has closed. disposed is set first, so debounce callbacks and follow-ups
    /// that land later do nothing; every service subscription made by the constructor is removed.
    /// </summary>
    Task DisposeAsync()
    {
        disposed = true;
        CancelAllJobs();
        ExplorerWindows.Detach(this);
        services.SettingsChanged -= ApplySettingsTheme;
        services.Credentials.Changed -= OnCredentialChanged;
        services.Files.Progress -= UpdateProgress;
        services.Documents.Progress -= UpdateProgress;
        indexCancel?.Cancel();
        StopIndexProgress(indexScopeId);
        CancelSearch();
        selectionPreview?.Cancel();
        job?.Cancel();
        foreach (var cts in navigation.Values.ToArray()) cts.Cancel();
        // The dictionary is not cleared, but Watch returns early once disposed is set.
        foreach (var watcher in watchers.Values) watcher.Dispose();
        PreviewPane.Dispose();
        source?.RemoveHook(WindowProc);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clicking the job bar stops the newest job, or else the running search, as Escape does.
    /// </summary>
    void CancelJob() { if (job != null) job.Cancel(); else searchCancel?.Cancel(); }
    void OnCancelJob(object sender, RoutedEventArgs e) => CancelJob();

    /// <summary>
    /// Clicking the status text reopens the progress windows while work runs; otherwise it
    /// clears LastError and shows the plain status again.
    /// </summary>
    void AcknowledgeLastError()
    {
        if (RunningJobs > 0 || IsIndexing) { ShowTaskWindows(); return; }
        LastError = null;
        UpdateStatus();
    }

    static void AppendLog(string text) => Debug.WriteLine(text);

    /// <summary>
    /// Records a finished batch in the operations ledger that undo reads, keeping only the newest
    /// limit rows.
    /// </summary>
    static void AddRecent(Store store, Operation operation, int limit)
    {
        store.SaveOperation(operation);
        store.Execute("DELETE FROM operations WHERE id NOT IN (SELECT id FROM operations ORDER BY created DESC LIMIT @p0)", limit);
    }

    /// <summary>
    /// Reloads in place every pane that shows the folder; search results are left alone.
    /// </summary>
    async Task RefreshMatchingAsync(string path)
    {
        foreach (var pane in new[] { LeftPane, RightPane })
            if (pane.Mode != "search" && SameIndexPath(pane.Location, path))
                await NavigateAsync(pane.Location, pane, false, false);
    }

    bool IsCurrent(FilePane pane) => !disposed && ReferenceEquals(active, pane);

    static int EligibleCInt32(long value) => checked((int)value);

    /// <summary>
    /// Puts the active pane's selection on the clipboard as files; cut marks it to be moved.
    /// </summary>
    Task CopyAsync(bool cut) => CopyPathsAsync(active.Selected.Select(entry => entry.Path), cut);

    /// <summary>
    /// The order drag-and-drop and the cross-pane commands use: explicit paths into a folder.
    /// </summary>
    internal Task PasteAsync(string[] paths, string destination, bool move) => PasteAsync(destination, move, paths);

    /// <summary>
    /// Moves the active pane's selection to the Recycle Bin, then reloads the panes showing the
    /// folders it came from, also when the move fails.
    /// </summary>
    internal async Task DeleteAsync()
    {
        var paths = active.Selected.Select(entry => entry.Path).ToArray();
        if (paths.Length == 0) return;
        try { await MovePathsToRecycleAsync(paths); }
        finally
        {
            foreach (var folder in paths.Select(Path.GetDirectoryName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
                await RefreshMatchingAsync(folder);
        }
    }

    /// <summary>
    /// Copies or moves the active pane's selection into the folder the other pane shows.
    /// </summary>
    async Task TransferSelectionAsync(bool move)
    {
        var target = ReferenceEquals(active, LeftPane) ? RightPane : LeftPane;
        var paths = active.Selected.Select(entry => entry.Path).ToArray();
        if (!session.Split || paths.Length == 0 || !Directory.Exists(target.Location)) return;
        await PasteAsync(paths, target.Location, move);
    }

    /// <summary>
    /// Makes the selection favourites, or removes them when every item already is one. The rows
    /// take the stored metadata, and the favourites list reloads when it is the one shown.
    /// </summary>
    internal async Task ToggleFavoriteAsync()
    {
        var entries = active.Selected.ToArray();
        if (entries.Length == 0) return;
        var metas = entries.Select(entry => services.Files.Entry(entry.Path).Meta).ToArray();
        var favorite = metas.Any(meta => !meta.Favorite);
        for (var i = 0; i < entries.Length; i++) { metas[i].Favorite = favorite; services.Store.SaveMeta(metas[i]); entries[i].Meta = metas[i]; }
        BuildTree();
        if (active.Mode == "favorites") await RefreshAsync();
        Notify(favorite ? "즐겨찾기에 추가했습니다." : "즐겨찾기에서 해제했습니다.");
    }

    /// <summary>
    /// Undoes the newest operation in the ledger that is not undone yet, stores it with its new
    /// state and reloads the panes showing the folders it touched, even when the undo fails. The
    /// status then gives each item's line, so an item left alone reads "변경됨".
    /// </summary>
    internal async Task UndoLastAsync()
    {
        var operation = services.Store.Operations().FirstOrDefault(item => !item.Undone);
        if (operation is null) { Notify("되돌릴 작업이 없습니다."); return; }
        List<string> results = [];
        try { await JobAsync("되돌리기", async ct => results = await services.Files.UndoAsync(operation, ct)); }
        finally
        {
            services.Store.SaveOperation(operation);
            foreach (var folder in operation.Items.SelectMany(item => new[] { item.From, item.To }).Select(Path.GetDirectoryName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
                await RefreshMatchingAsync(folder);
        }
        Notify(string.Join(" · ", results.Prepend("되돌리기")));
    }

    /// <summary>
    /// Edits a file's tags, separated by commas ("프로젝트/알파" nests under "프로젝트"), its
    /// note and its role (대표본 · 승인 상태; empty means 자동 판정). Cancelling any prompt changes
    /// nothing.
    /// </summary>
    async Task EditMetadataAsync(FileEntry entry)
    {
        var meta = services.Files.Entry(entry.Path).Meta;
        var tags = Dialogs.Prompt(this, "태그 및 정보", entry.Name + " · 태그 (쉼표로 구분)", string.Join(", ", meta.Tags));
        if (tags is null) return;
        var note = Dialogs.Prompt(this, "태그 및 정보", entry.Name + " · 메모", meta.Note);
        if (note is null) return;
        var role = Dialogs.Prompt(this, "태그 및 정보", entry.Name + " · 대표본 · 승인 상태 (비워 두면 자동 판정)", meta.Role);
        if (role is null) return;
        meta.Tags = tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        meta.Note = note;
        meta.Role = role.Trim();
        services.Store.SaveMeta(meta);
        entry.Meta = meta;
        await UpdateDocumentMetadataAsync(entry);
    }

    /// <summary>
    /// Shows metadata saved elsewhere: the rows of the same file take it, the tree's tags are
    /// rebuilt, and a pane listing a tag reloads.
    /// </summary>
    async Task UpdateDocumentMetadataAsync(FileEntry entry)
    {
        foreach (var row in LeftPane.Entries.Concat(RightPane.Entries).Where(row => row != entry && row.Path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase)))
            row.Meta = entry.Meta;
        BuildTree();
        if (active.Mode == "tag") await RefreshAsync();
    }

    /// <summary>
    /// Opens an AI answer's source: the active pane goes to the file's folder, the file is
    /// selected, and the preview shows it at the cited segment.
    /// </summary>
    async Task OpenSourceAsync(SourceReference source)
    {
        var folder = Path.GetDirectoryName(source.Path);
        if (folder is null || !File.Exists(source.Path)) throw new FileNotFoundException("원문 파일을 찾지 못했습니다: " + source.Path, source.Path);
        if (!string.Equals(active.Location, folder, StringComparison.OrdinalIgnoreCase)) await NavigateAsync(folder);
        SetPreview(true);
        active.Select(source.Path, false);
        // The selection's own delayed preview is cancelled, so the cited place is what stays shown.
        CancelSelectionPreview(false);
        var entry = active.Entries.FirstOrDefault(item => item.Path.Equals(source.Path, StringComparison.OrdinalIgnoreCase)) ?? services.Files.Entry(source.Path);
        PreviewPane.Tabs.SelectedIndex = 0;
        // PDF and HWP previews open at a page, not a label: "3페이지" opens page 3.
        var pageEnd = source.Label.IndexOf("페이지", StringComparison.Ordinal);
        await PreviewPane.ShowAsync(entry, pageEnd > 0 && int.TryParse(source.Label[..pageEnd], out var page) ? page : null, source.Label);
    }

    /// <summary>
    /// The preview's close button hides the preview pane, with the AI work docked in it.
    /// </summary>
    void HideAiWork(DocumentPane pane, bool hide) { if (hide && ReferenceEquals(pane, PreviewPane)) SetPreview(false); }

    /// <summary>
    /// A file shown by the preview or opened from it counts as a recent file.
    /// </summary>
    void HandleViewerFileChange(string path) => services.Store.Recent(path, "file");

    /// <summary>
    /// Keeps the viewer under its file's path until it closes, so opening the file again brings it
    /// forward instead of opening another.
    /// </summary>
    void RegisterFileViewer(string path, PdfWindow window)
    {
        fileViewerWindows[path] = window;
        window.Closed += (_, _) => { if (fileViewerWindows.TryGetValue(path, out var current) && current == window) fileViewerWindows.Remove(path); };
    }

    /// <summary>
    /// The pane's "찾아보기": the folder dialog opens at the pane's folder while it still exists.
    /// </summary>
    async Task ChooseLocationAsync(FilePane pane)
    {
        var folder = Dialogs.Folder(this, Directory.Exists(pane.Location) ? pane.Location : null);
        if (folder != null) await NavigateAsync(folder, pane, true, true);
    }

    /// <summary>
    /// Runs an item of a file pane's context menu on that pane and its selection.
    /// </summary>
    async Task ContextActionAsync(FilePane pane, string action)
    {
        SetActive(pane);
        var selected = pane.Selected.ToArray();
        var paths = selected.Select(entry => entry.Path).ToArray();
        if (paths.Length == 0 && action is not ("paste" or "newfolder" or "archive")) return;
        switch (action)
        {
            case "open": foreach (var entry in selected) await OpenEntryAsync(entry); break;
            case "tab": AddTab(paths[0]); break;
            case "window": OpenNewWindow(paths[0]); break;
            case "original": await OpenAssociatedFileAsync(selected[0]); break;
            case "windows-explorer": ShellInterop.OpenWindowsExplorer(paths[0]); break;
            case "share": await SharePaths(paths); break;
            case "properties": ShowSelectionProperties(); break;
            case "cut": case "copy": await CopyPathsAsync(paths, action == "cut"); break;
            case "paste": await PasteAsync(pane.Location); break;
            case "rename": pane.BeginRename(); break;
            case "delete": await DeleteAsync(); break;
            case "newfolder": await NewFolder(pane); break;
            case "compress": await CompressSelectionAsync(paths, pane); break;
            case "extract": await ExtractSelectionAsync(paths, pane); break;
            case "indexfolder": await ConfigureFolderIndexAsync(paths[0]); break;
            case "favorite": await ToggleFavoriteAsync(); break;
            case "tags": foreach (var entry in selected) await EditMetadataAsync(entry); break;
            case "archive": await ShowFileCleanupAsync(pane.Location); break;
            case "reveal": await RevealInRightPaneAsync(selected[0], pane); break;
            case "copypath": Clipboard.SetText(string.Join(Environment.NewLine, paths)); break;
            case "rhwp": BrowserHwp.Open(paths[0], services.Settings); break;
            case "windowsmenu": await ShowWindowsMenu(paths); break;
        }
    }

    Task CaptureAsync() => CaptureInModeAsync(CaptureMode.Region);

    /// <summary>
    /// Captures into the open folder, or into Pictures when the pane shows no real folder, and
    /// selects the saved image. A capture already running is not started again.
    /// </summary>
    async Task CaptureInModeAsync(CaptureMode mode)
    {
        if (capturing) return;
        capturing = true;
        try
        {
            var folder = Directory.Exists(active.Location) ? active.Location : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var path = await CaptureService.CaptureAsync(this, folder, services.Settings.CaptureFormat, mode);
            if (path is null || disposed) return;
            await RefreshMatchingAsync(Path.GetDirectoryName(path)!);
            active.Select(path, false);
            Notify("캡처를 저장했습니다 · " + Path.GetFileName(path));
        }
        finally { capturing = false; }
    }

    internal void SetSearchQuery(string query) => SearchBox.Text = query;

    void OnRenameToolbar(object sender, RoutedEventArgs e) => active.BeginRename();
    async void OnDeleteToolbar(object sender, RoutedEventArgs e) => await Safe(DeleteAsync);
    async void OnCaptureToolbar(object sender, RoutedEventArgs e) => await Safe(CaptureAsync);
    void OnMoaToolbar(object sender, RoutedEventArgs e) => Safe(() => { IntegrationService.OpenMoa(services.Settings); return Task.CompletedTask; });

    /// <summary>
    /// Edits the search conditions with the stored tags offered, then searches again with them.
    /// </summary>
    async void OnSearchFilter(object sender, RoutedEventArgs e) => await Safe(async () =>
    {
        var tags = services.Store.AllMeta().SelectMany(m => m.Tags).Concat(services.Store.Get<List<TagDefinition>>("tags", []).Select(t => t.Name)).Distinct(StringComparer.OrdinalIgnoreCase).Order();
        var dialog = new SearchFilterDialog(this, searchOptions, tags);
        dialog.ShowDialog();
        if (dialog.Result is null) return;
        searchOptions = dialog.Result; UpdateSearchFilterState();
        await SearchAsync();
    });

    /// <summary>
    /// With a selection, edits each selected item's tags and note; with none, opens the tag
    /// library.
    /// </summary>
    async void OnTagToolbar(object sender, RoutedEventArgs e) => await Safe(async () =>
    {
        if (active.Selected.Count == 0) { TagLibraryEditor.Show(this, services); BuildTree(); return; }
        foreach (var entry in active.Selected.ToArray()) await EditMetadataAsync(entry);
    });

    /// <summary>
    /// The settings rebuild the tree, the AI state and the pane when saved, as after an AI error.
    /// Tags and settings go to and come from a file the user picks, and the current search is
    /// saved under a name.
    /// </summary>
    void OnMoreToolbar(object sender, RoutedEventArgs e) => Menu(sender, new (string, Action, bool)[]
    {
        ("설정", () => { if (SettingsDialog.Show(this, services)) { BuildTree(); UpdateAiStatus(); Safe(RefreshAsync); } }, false),
        ("AI 연결 설정", ShowApiSetup, false),
        ("태그·설정 내보내기", ExportMetadata, false),
        ("태그·설정 가져오기", () => Safe(ImportMetadataAsync), false),
        ("현재 검색 저장", SaveCurrentSearch, false)
    });

    /// <summary>
    /// Writes Store.ExportMetadata to the chosen file; cancelling the dialog writes nothing.
    /// </summary>
    void ExportMetadata()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "태그·설정 내보내기", Filter = "JSON 파일 (*.json)|*.json", FileName = "AI탐색기 태그·설정 " + DateTime.Now.ToString("yyyy-MM-dd") + ".json" };
        if (dialog.ShowDialog(this) is not true) return;
        File.WriteAllText(dialog.FileName, services.Store.ExportMetadata());
        Notify("태그·설정을 내보냈습니다: " + dialog.FileName);
    }

    /// <summary>
    /// Reads an export (version 1 or 2) into the store, then takes the imported settings and
    /// rebuilds the tree and the pane before saying how many items came in.
    /// </summary>
    async Task ImportMetadataAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "태그·설정 가져오기", Filter = "JSON 파일 (*.json)|*.json", CheckFileExists = true };
        if (dialog.ShowDialog(this) is not true) return;
        int imported = services.Store.ImportMetadata(File.ReadAllText(dialog.FileName));
        services.ReloadSettings();
        BuildTree();
        await RefreshAsync();
        Notify("태그·설정을 가져왔습니다 · " + imported.ToString("N0") + "개 항목");
    }

    /// <summary>
    /// Saves the search box text and the search filters as a named preset in "searches", which the
    /// tree's 저장한 검색 and search:&lt;name&gt; run. A name already used gets " (2)", " (3)" and so
    /// on; cancelling or an empty name saves nothing.
    /// </summary>
    void SaveCurrentSearch()
    {
        var name = Dialogs.Prompt(this, "현재 검색 저장", "검색 이름", SearchBox.Text.Trim())?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        var searches = services.Store.Get<List<SearchPreset>>("searches", []);
        string chosen = name;
        for (int n = 2; searches.Any(preset => preset.Name == chosen); n++) chosen = $"{name} ({n})";
        searches.Add(new SearchPreset { Name = chosen, Query = SearchBox.Text, Options = searchOptions });
        services.Store.Set("searches", searches);
        BuildTree();
        Notify("‘" + chosen + "’ 검색을 저장했습니다.");
    }
}
