/*
 * Handles the selection-driven commands of the main window: permanent deletion, text and filter
 * search, clearing a search, revealing an item's folder, multi-item properties, sharing,
 * open-with, the shell context menu, new folders, shortcuts and pane swapping. Search cancels any
 * earlier search, records where the pane was, then runs a directory enumerator and a metadata
 * scanner in parallel on background threads. Both feed one concurrent queue, which a dispatcher
 * timer drains onto the pane in batches. Shared fields (searchCancel, searchGeneration,
 * searchingPane, searchOrigins, session) tie search, clearing and revealing together, and
 * searchGeneration tells a superseded search not to repaint shared controls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using Microsoft.Web.WebView2.Core;
using Markdig;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListViewItem = System.Windows.Controls.ListViewItem;
using DragDrop = System.Windows.DragDrop;

namespace AIExplorer;

public partial class MainWindow
{
    /// <summary>
    /// Checks every path before asking anything, skips confirmation in test mode, deletes inside a
    /// job that holds exclusive access to the paths, and refreshes whether or not the job fails.
    /// </summary>
    internal async Task PermanentDeleteAsync()
    {
        // Takes the selection once, so the paths listed in the dialog are exactly the ones deleted
        // even if the selection changes later.
        string[] paths = active.Selected.Select(f => f.Path).ToArray();
        if (paths.Length == 0) return;
        foreach (var path in paths)
        {
            // Compares each full path with its own root without case: D:\ or d:\ matches and
            // throws, while D:\Data does not. One root in the selection blocks the whole deletion.
            var full = Path.GetFullPath(path);
            if (string.Equals(Path.TrimEndingDirectorySeparator(full),
                Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!), StringComparison.OrdinalIgnoreCase))
                throw new IOException("드라이브 자체는 삭제할 수 없습니다.");
        }
        // In test mode a deletion only runs when an override is installed. Test mode also skips
        // the confirmation below.
        if (Testing && RecycleOperation.PermanentDeleteOverride is null)
            throw new InvalidOperationException("검증 모드에서는 영구 삭제 실행을 허용하지 않습니다.");
        // The dialog lists at most eight paths. With 11 selected it shows eight lines plus a count
        // of the remaining 3. Declining returns without a refresh.
        if (!Testing && !Dialogs.Confirm(this, "영구 삭제 확인",
            $"{paths.Length:N0}개 항목을 휴지통을 거치지 않고 영구 삭제할까요?\n\n"
            + string.Join("\n", paths.Take(8)) + (paths.Length > 8 ? $"\n외 {paths.Length - 8}개" : "")
            + "\n\n이 작업은 탐색기의 되돌리기로 복원할 수 없습니다."))
            return;

        // Reads the window handle on the UI thread before the job starts. It is passed to the
        // delete call as its owner window.
        var owner = new WindowInteropHelper(this).Handle;
        try
        {
            // The token is checked once before deletion starts. After DeletePermanently begins,
            // the shown code does not consult it again.
            await JobAsync("영구 삭제", ct => services.Files.WithExclusivePaths(paths,
                () => ShellInterop.OpenOnStaAsync("permanent-delete", _ =>
                {
                    ct.ThrowIfCancellationRequested();
                    // Progress is reported only at the start and the end, with Done = Total and
                    // the last path. There is no progress for each item.
                    OperationScope.Report(new JobProgress
                    {
                        Type = "permanent-delete", Total = paths.Length, Current = paths[0]
                    });
                    RecycleOperation.DeletePermanently(paths, owner);
                    OperationScope.Report(new JobProgress
                    {
                        Type = "permanent-delete", Total = paths.Length, Done = paths.Length,
                        Current = paths[^1]
                    });
                }), ct));
        }
        finally { await RefreshAsync(); }
        // Reached only when the job did not throw; a failure still triggers the refresh in finally
        // and then propagates.
        Notify("영구 삭제 작업을 완료했습니다.");
    }
    /// <summary>
    /// Shows the failure in the status line and, outside test mode, in a message box, then rethrows
    /// so callers still see it.
    /// </summary>
    private async Task RenameFromPaneAsync(FilePane pane, FileEntry entry, string name)
    {
        try
        {
            await RenameAsync(entry, name);
        }
        catch (Exception ex)
        {
            Notify(ex.Message);
            if (!Testing) Dialogs.Message(this, ex.Message, "AI탐색기");
            throw;
        }
    }
    /// <summary>
    /// True while ClearSearchAsync runs; it guards against re-entry and disables the clear
    /// buttons.
    /// </summary>
    internal bool IsClearingSearch => searchClearing;
    /// <summary>Test barrier between captured progress and awaited scan cancellation.</summary>
    internal Func<CancellationToken, Task>? BeforeSearchScan { get; set; }

    /// <summary>
    /// Records an origin only if the pane is not already searching, has no record, or its record
    /// belongs to another session. So a second search started from results keeps the folder from
    /// before the first search.
    /// </summary>
    private void RememberSearch(FilePane pane)
    {
        if (pane.Mode != "search" ||
            !searchOrigins.TryGetValue(pane, out var origin) || origin.Owner != session)
            searchOrigins[pane] = new SearchOrigin(session, pane.Location,
                pane.Selected.Select(e => e.Path).ToArray());
    }
    /// <summary>
    /// A search pane with no recorded session counts as belonging to the current one.
    /// </summary>
    private bool CurrentSearchPane(FilePane pane) =>
        pane is not null && pane.Mode == "search" &&
        (!paneSessions.TryGetValue(pane, out var owner) || owner == session);

    /// <summary>
    /// Returns early while the controls are null.
    /// </summary>
    private void UpdateSearchClear()
    {
        if (SearchClearButton211 is null || SearchClearColumn211 is null) return;
        // Shows the button when there is text, when filters are set, or when either pane holds a
        // search of this session. The column width of 28 or 0 also frees the space when the button
        // is hidden.
        bool visible = SearchBox.Text.Length > 0 || SearchFilters.HasFilters(searchOptions) ||
            CurrentSearchPane(LeftPane) || CurrentSearchPane(RightPane);
        SearchClearButton211.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SearchClearColumn211.Width = new GridLength(visible ? 28 : 0);
        SearchClearButton211.IsEnabled = !searchClearing;
        if (SearchExitButton211 is not null) SearchExitButton211.IsEnabled = !searchClearing;
    }
    /// <summary>Restores every current search pane and resets the global filters.</summary>
    public async Task ClearSearchAsync()
    {
        // A second call during clearing returns at once, so two restores never interleave their
        // navigations.
        if (searchClearing) return;
        searchClearing = true;
        // Captures the session and the active pane. After each awaited navigation a session switch
        // ends the method, and the finally block still resets the flag.
        var model = session; var previousActive = active;
        try
        {
            // Cancels the running search first, so its timer and final drain no longer write into
            // the pane being restored.
            CancelSearch(); SearchBox.Clear();
            searchOptions = new SearchOptions(); UpdateSearchFilterState();
            if (active.Mode == "search") CancelSelectionPreview(true);
            // Snapshots the matching panes with ToArray before the awaits inside the loop.
            foreach (var pane in new[] { LeftPane, RightPane }.Where(p => p.Mode == "search" &&
                (!paneSessions.TryGetValue(p, out var owner) || owner == model)).ToArray())
            {
                // Without a record for this session, the pane stays at its current location with
                // an empty selection.
                var origin = searchOrigins.TryGetValue(pane, out var recorded) && recorded.Owner == model
                    ? recorded : new SearchOrigin(model, pane.Location, Array.Empty<string>());
                var target = origin.Location;
                // A rooted folder that has been deleted falls back to home. Non-rooted locations
                // pass through unchanged.
                if (Path.IsPathRooted(target) && !Directory.Exists(target)) target = "home";
                await NavigateAsync(target, pane, false, false);
                if (disposed || session != model) return;
                pane.SetSelectionPaths(origin.Selection);
                // Drops the record so the next search from this pane records a fresh origin.
                searchOrigins.Remove(pane);
            }
            if (session != model) return;
            // Restores the active pane from before the clear, because navigating panes may have
            // changed it.
            active = previousActive; LocationBanner.Visibility = Visibility.Collapsed;
            UpdateAddress(); UpdateStatus(); await ShowSelectionAsync(active);
        }
        finally { searchClearing = false; UpdateSearchClear(); }
    }
    /// <summary>
    /// Runs through Safe because an async void handler would otherwise let exceptions escape to the
    /// dispatcher.
    /// </summary>
    private async void OnClearSearch211(object sender, RoutedEventArgs e)
        => await Safe(ClearSearchAsync);
    public SearchOptions CurrentSearchFilters => searchOptions;
    public void SetSearchFiltersForTests(SearchOptions options)
    {
        // Throws outside test mode.
        if (!Testing) throw new InvalidOperationException();
        searchOptions = options; UpdateSearchFilterState();
    }
    /// <summary>
    /// Refreshes the clear button first. Inside this method the local `active` means "filters are
    /// set", not the active pane.
    /// </summary>
    private void UpdateSearchFilterState()
    {
        UpdateSearchClear();
        bool active = SearchFilters.HasFilters(searchOptions);
        SearchFilterBar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        SearchFilterSummary.Text = SearchFilters.Describe(searchOptions);
        SearchFilterSummary.ToolTip = SearchFilterSummary.Text;
        SearchFilterButton.ToolTip = active ? "검색 조건 필터 · " + SearchFilterSummary.Text : "검색 조건 필터";
    }
    /// <summary>
    /// With an empty search box, SearchAsync finds no query and no filters and falls through to
    /// ClearSearchAsync.
    /// </summary>
    public async Task ResetSearchFiltersAsync()
    {
        searchOptions = new SearchOptions(); UpdateSearchFilterState(); await SearchAsync();
    }
    private async void OnResetSearchFilters(object sender, RoutedEventArgs e)
        => await Safe(ResetSearchFiltersAsync);
    /// <summary>
    /// Throws before anything changes when no parent can be derived from the path.
    /// </summary>
    public async Task RevealInRightPaneAsync(FileEntry entry, FilePane? origin = null)
    {
        // Trims a trailing separator first, so C:\Data\Sub\ gives the parent C:\Data. A drive root
        // yields no parent and throws below.
        string? parent = Path.GetDirectoryName(entry.Path.TrimEnd(Path.DirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(parent))
            throw new IOException("원래 폴더 경로를 확인할 수 없습니다.");
        var model = session; var source = origin ?? active;
        // Results in the right pane are moved to the left first, because the right pane is about
        // to show the parent folder. The origin record is copied, so clearing the left pane later
        // restores the original folder.
        if (source == RightPane && source.Mode == "search")
        {
            if (searchOrigins.TryGetValue(source, out var origin211))
                searchOrigins[LeftPane] = origin211;
            // Snapshots entries, location and selection before cancelling the search.
            var results = source.Entries.ToArray();
            string location = source.Location;
            var selected = source.Selected.Select(f => f.Path).ToArray();
            // Cancels only when this pane is the one being searched. Results found so far are
            // still copied.
            if (searchingPane == source) CancelSearch();
            // Cancels the left pane's pending navigation and bumps its id, so a late result cannot
            // overwrite the copied search.
            if (navigation.TryGetValue(LeftPane, out var old)) old.Cancel();
            LeftPane.NavigationId++; LeftPane.Location = location; LeftPane.Mode = "search";
            LeftPane.Options.LargeIcons = source.Options.LargeIcons; LeftPane.SetEntries([], false);
            LeftPane.AppendSearchResults(results);
            foreach (string path in selected) LeftPane.Select(path, true);
            // Marks the left pane as belonging to this session, so CurrentSearchPane and
            // ClearSearchAsync treat it as current.
            paneSessions[LeftPane] = model;
            model.Path = location;
            // Drops forward history, then appends the location unless it is already last. History
            // [A,B,C] at index 1 becomes [A,B,L] at index 2.
            model.History = model.History.Take(model.HistoryIndex + 1).ToList();
            if (model.History.LastOrDefault() != location) model.History.Add(location);
            model.HistoryIndex = model.History.Count - 1;
            SetActive(LeftPane); UpdateTabHeader(); LocationBanner.Visibility = Visibility.Visible;
            LocationLabel.Text = $"검색 결과 · {results.Length:N0}개";
        }
        // Opens the split so the right pane is visible before it navigates.
        SetSplit(true);
        var navigate = NavigateAsync(parent, RightPane);
        // Reads the id once the navigation has started. If it differs after the await, another
        // navigation superseded this one and nothing is selected.
        long revision = RightPane.NavigationId;
        await navigate;
        if (disposed || session != model || RightPane.NavigationId != revision ||
            !RightPane.Location.Equals(parent, StringComparison.OrdinalIgnoreCase)) return;
        RightPane.Select(entry.Path);
        // The item may be missing because it was moved or is excluded from display, so the message
        // depends on whether selecting it succeeded.
        Notify(RightPane.Selected.Any(f => f.Path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase))
            ? "오른쪽 창에서 원래 폴더를 열고 해당 항목을 선택했습니다."
            : "오른쪽 창에서 원래 폴더를 열었습니다. 해당 항목은 이동되었거나 표시에서 제외되어 있습니다.");
    }
    /// <summary>
    /// True from the moment SearchAsync stores its token until CancelSearch runs or the current
    /// search finishes.
    /// </summary>
    public bool IsSearching => searchCancel != null;
    /// <summary>
    /// Increments searchGeneration, so the superseded search's timer and finally block stop
    /// touching shared controls. The job bar stays visible when another job is running.
    /// </summary>
    private void CancelSearch()
    {
        searchWindow?.Finish(); searchWindow = null;
        searchGeneration++;
        searchCancel?.Cancel();
        searchCancel = null;
        searchTimer?.Stop(); searchTimer = null;
        searchingPane = null;
        if (job == null)
        {
            JobBar.Visibility = Visibility.Collapsed;
            CancelJobButton.Visibility = Visibility.Collapsed;
            CancelJobButton.IsEnabled = true;
        }
        else UpdateTaskFooter();
    }
    /// <summary>
    /// Waits TreeFolderPageSize milliseconds, then shows the window only if the same search is
    /// still running. Searches that finish sooner never show the dialog.
    /// </summary>
    private async Task ShowSearchProgressAsync(TaskProgressWindow window,
        CancellationTokenSource cancel)
    {
        await Task.Delay(TreeFolderPageSize);
        if (ReferenceEquals(searchCancel, cancel) && !disposed && !window.Completed) window.Show();
    }
    public async Task SearchAsync()
    {
        // A filter-only search is titled with the generic condition word instead of the quoted
        // text.
        string query = SearchBox.Text.Trim();
        string title = query.Length > 0 ? "“" + query + "”" : "조건";
        CancelSearch();
        UpdateSearchFilterState();
        // With no text and no filters there is nothing to search, so the panes are restored
        // instead.
        if (query.Length == 0 && !SearchFilters.HasFilters(searchOptions))
        {
            await ClearSearchAsync();
            return;
        }
        var pane = active;
        // Must run before Mode is set to search below, because RememberSearch uses the current
        // Mode to decide whether to record an origin.
        RememberSearch(pane);
        if (navigation.TryGetValue(pane, out var previous)) previous.Cancel();
        pane.NavigationId++; // Invalidate stale results without running a second folder scan.
        // Deep-copies the filters with a JSON round trip, so changes to searchOptions do not reach
        // the running scan.
        var options = System.Text.Json.JsonSerializer.Deserialize<SearchOptions>(
            System.Text.Json.JsonSerializer.Serialize(searchOptions))!;
        // A root of "*" becomes empty, which the scanners treat as the pane's location. Otherwise
        // the pane's folder is used if it exists; if not, the configured root is kept.
        options.Root = searchOptions.Root == "*" ? "" :
            Directory.Exists(pane.Location) ? pane.Location : searchOptions.Root;
        var cts = new CancellationTokenSource();
        searchCancel = cts;
        searchingPane = pane;
        var progressWindow = new TaskProgressWindow(this, "검색", cts, showPauseButton: true);
        searchWindow = progressWindow;
        _ = ShowSearchProgressAsync(progressWindow, cts);
        // Captures the generation; CancelSearch increments it, so a mismatch marks this search as
        // superseded.
        int revision = searchGeneration;
        // Shared counter: both background tasks update it and the timer reads it for display.
        int examined = 0;
        var queue = new ConcurrentQueue<FileEntry>();
        pane.Mode = "search"; pane.SetEntries([], false); UpdateSearchClear(); PreviewPane.Empty();
        LocationBanner.Visibility = Visibility.Visible;
        LocationLabel.Text = (query.Length > 0 ? "“" + query + "”" : "조건으로") + " 검색 중…";
        JobBar.Visibility = Visibility.Visible; JobBar.IsIndeterminate = true;
        CancelJobButton.Visibility = Visibility.Visible;
        CancelJobButton.IsEnabled = true;
        // Every 65 ms at most 1,200 entries are moved to the pane. With 5,000 queued, that takes
        // about five ticks.
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(65) };
        searchTimer = timer;
        timer.Tick += (_, _) =>
        {
            int dequeued = 0;
            while (dequeued++ < 1_200 && queue.TryDequeue(out var entry))
                pane.AppendSearchResult(entry);
            if (revision == searchGeneration)
            {
                StatusText.Text = $"검색 중… {examined:N0}개 확인 · {pane.Entries.Count:N0}개 일치";
                if (progressWindow.IsVisible)
                    progressWindow.Report(new JobProgress { Type = "search",
                        Current = $"{examined:N0}개 확인 · {pane.Entries.Count:N0}개 일치",
                        Done = examined });
                // Preview needs the toggle on, no job running and exactly one file selected.
                // ShowSelectionAsync runs only when the previewed item differs and no preview is
                // on its way, so ticks neither reload nor restart the same preview.
                bool show = services.Settings.PreviewVisible && job == null &&
                    pane.Selected.Count == 1 && !pane.Selected[0].IsDirectory;
                if (!show) PreviewPane.Empty();
                else if (PreviewPane.Current?.Path.Equals(pane.Selected[0].Path, StringComparison.OrdinalIgnoreCase)
                         != true && selectionPreview is null) _ = ShowSelectionAsync(pane);
            }
        };
        timer.Start();
        bool canceled = false;
        try
        {
            // A text query searches names, tags and notes and the prepared document bodies, as
            // Search builds its producers; conditions alone walk the folder with the filters.
            await Task.WhenAll(query.Length > 0 ? [
                Task.Run(() => NameSearch.Stream(query, options, services.Files, services.Store, services.Settings, queue.Enqueue, n => Interlocked.Exchange(ref examined, n), cts.Token), cts.Token),
                Task.Run(() => services.Documents.SearchStreamingAsync(query, options, queue.Enqueue, n => Interlocked.Exchange(ref examined, n), cts.Token), cts.Token)] : [
                // One directory enumerator; results are drained by the UI timer in batches.
                Task.Run(() =>
                {
                    string root = String.IsNullOrWhiteSpace(options.Root) || options.Root=="*"?pane.Location:options.Root;
                    // The countdown starts at one for the inline Worker, is raised for each
                    // pool Worker started and is lowered when a Worker exits. Wait blocks until
                    // it reaches zero or the search is cancelled.
                    var paths=new ConcurrentQueue<string>(); var pending=new CountdownEvent(1);
                    var folders=new FolderReadGate();
                    // The first Worker runs inline on this pool thread.
                    paths.Enqueue(root); Worker(); pending.Wait(cts.Token);
                    void Worker()
                    {
                        try
                        {
                            while(paths.TryDequeue(out string? path))
                            {
                                cts.Token.ThrowIfCancellationRequested(); folders.Pause(cts.Token);
                                // A folder that cannot be listed is skipped, as NameSearch does.
                                try {
                                foreach(var child in Directory.EnumerateFileSystemEntries(path))
                                {
                                    // Reads attributes for each child to decide whether it is a
                                    // folder.
                                    bool folder=(File.GetAttributes(child)&FileAttributes.Directory)!=0;
                                    if(folder && options.Recursive){paths.Enqueue(child);
                                        // Extra pool workers are started only when the root is at
                                        // most three characters, such as C:\. For C:\Data the
                                        // single inline Worker drains the queue alone.
                                        if(root.Length<=3){pending.AddCount();ThreadPool.QueueUserWorkItem(_=>Worker());}}
                                    if(Files.Matches(child,folder,options,services.Store))queue.Enqueue(FileService.Make(child,folder));
                                    // Counts every child examined, whether or not it matched.
                                    Interlocked.Increment(ref examined);
                                }
                                } catch(IOException){} catch(UnauthorizedAccessException){}
                            }
                        }
                        // Cancellation reaches the search through Wait; a pool Worker only exits.
                        catch(OperationCanceledException){} finally{pending.Signal();}
                    }
                }, cts.Token),
                // The property filter is not run on the UI thread.
                Task.Run(async () =>
                {
                    // Each batch is filtered between EnterReadOnly and ExitReadOnly. The
                    // finally block exits even when the batch throws.
                    var scanner = new PathScanner(batch =>
                    {
                        cts.Token.ThrowIfCancellationRequested(); int index = 0;
                        services.Files.EnterReadOnly();
                        try
                        {
                            // Raises examined to at least the batch size.
                            System.Threading.Interlocked.Exchange(ref examined, Math.Max(examined, batch.Count));
                            foreach (var entry in FileService.EnrichSearchMetadata(
                                batch.As<ScanResult, string>(), options))
                            {
                                cts.Token.ThrowIfCancellationRequested();
                                // Entries are counted here only when a month, size or date filter
                                // is set.
                                if (options.MinBytes > 0 || options.MaxBytes.HasValue ||
                                    options.FromDate.HasValue || options.ToDate.HasValue)
                                    System.Threading.Interlocked.Increment(ref examined);
                                if (FileService.Filters(entry, options)) queue.Enqueue(entry);
                                if (++index == 1024) { index = 0; cts.Token.ThrowIfCancellationRequested(); }
                            }
                        }
                        catch (ArgumentException ex) { throw new IOException("검색 파일 형식을 해석하지 못했습니다.", ex); }
                        finally { services.Files.ExitReadOnly(); }
                    }, cts.Token);
                    // Any failure, including cancellation, cancels the shared source so the
                    // enumerator task stops too, and then rethrows.
                    try
                    {
                        string root = String.IsNullOrWhiteSpace(options.Root) || options.Root == "*"
                            ? pane.Location : options.Root;
                        // Test hook, awaited after progress has been set up and before the scan
                        // starts.
                        if (BeforeSearchScan is { } captured) await captured(cts.Token);
                        await scanner.ScanAsync(root, options.Recursive, cts.Token);
                    }
                    catch { cts.Cancel(); throw; }
                }, cts.Token)]);
        }
        catch (OperationCanceledException) { canceled = true; }
        finally
        {
            // Runs after success, cancellation or failure. Errors other than cancellation
            // propagate once this block finishes.
            timer.Stop();
            progressWindow.Finish();
            // A newer search may have replaced the window, so the field is cleared only if it
            // still holds this one.
            if (ReferenceEquals(searchWindow, progressWindow)) searchWindow = null;
            if (revision == searchGeneration) // A replacement search repaints these shared controls.
            {
                // Drains what is left in chunks of 50,000 and yields between them. With 120,000
                // entries left, that is three rounds.
                while (!queue.IsEmpty)
                {
                    int dequeued = 0;
                    while (dequeued++ < 50_000 && queue.TryDequeue(out var entry))
                        pane.AppendSearchResult(entry);
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
                searchCancel = null; searchTimer = null; searchingPane = null;
                if (job == null)
                {
                    JobBar.Visibility = Visibility.Collapsed;
                    CancelJobButton.Visibility = Visibility.Collapsed;
                    CancelJobButton.IsEnabled = true;
                }
                else UpdateTaskFooter();
                // Produces the quoted query or condition word, then "results" or "stopped", and
                // the final count.
                LocationLabel.Text = $"{title} 검색 {(canceled ? "중단" : "결과")} · {pane.Entries.Count:N0}개";
                StatusText.Text = (canceled ? "검색을 중단했습니다. " : "검색 완료 · ") + pane.Entries.Count.ToString("N0") + "개";
            }
            // Disposed in every generation; a newer search holds its own source.
            cts.Dispose();
        }
    }
    public void SetPreviewForTest(bool show) => SetPreview(show);
    /// <summary>
    /// A single item opens the shell properties dialog. Several items get a modal dialog whose rows
    /// are filled after it loads and stop when it closes.
    /// </summary>
    private void ShowSelectionProperties()
    {
        var entries = active.Selected.ToArray();
        if (entries.Length==0) return;
        if (entries.Length==1) { ShellInterop.Properties(entries[0].Path,this); return; }
        var root=new DockPanel{Margin=new Thickness(20)};
        var close=Dialogs.Button("닫기",()=>{});close.IsCancel=true;close.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;
        DockPanel.SetDock(close,Dock.Bottom);root.Children.Add(close);
        var form=new StackPanel();root.Children.Add(new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        var dialog=Dialogs.Create(this,"선택한 "+entries.Length+"개 항목의 속성",root,680,620);
        // ShowDialog blocks, so the source lives until the dialog closes. The Closed handler
        // cancels fills still running.
        using var cts=new CancellationTokenSource();
        dialog.Closed+=(_,_)=>{cts.Cancel();cts.Dispose();};
        dialog.Loaded+=async(_,_)=>
        {
            // Each group gets a grey header, with no top margin for the first header.
            foreach(var group in SharedEntrySet.Properties(entries))
            {
                form.Children.Add(new TextBlock{Text=group.Category,FontWeight=FontWeights.Bold,Margin=new Thickness(0,
                    form.Children.Count==0?0:8,0,4),Foreground=System.Windows.Media.Brushes.Gray});
                // Computes the row as half the child count before the label and value pair is
                // added. With 4 children the row is 2.
                foreach(var item in group.Rows){int row=form.Children.Count/2;
                    var label=new TextBlock{Text=$"{item.Caption} · {entries.Length:N0}개",
                        VerticalAlignment=System.Windows.VerticalAlignment.Center,Margin=new Thickness(0,6,0,6),
                        TextWrapping=TextWrapping.Wrap,ToolTip=$"{item.Caption} · {entries.Length:N0}개"};
                    form.Children.Add(label);
                    // The target-path row is semibold and has a larger top margin.
                    form.Children.Add(new TextBlock{Text=SharedEntrySet.Display(item.Value),
                        VerticalAlignment=System.Windows.VerticalAlignment.Center,Margin=new Thickness(8,
                        item.Caption==SharedEntrySet.TargetPathCaption?8:4,4,6),
                        TextWrapping=TextWrapping.Wrap,TextTrimming=TextTrimming.CharacterEllipsis,
                        ToolTip=SharedEntrySet.Display(item.Value),
                        FontWeight=item.Caption==SharedEntrySet.TargetPathCaption
                            ?FontWeights.SemiBold:FontWeights.Normal});
                    SelectionManager.Register028(form,row);}}
            // Adds four headers for the slower checks in the order from
            // CollectionOrder.ColumnMajor(4, 2). Offset is the row count at this point.
            var fields=new[]{"캐시 상태 확인",SharedEntrySet.FolderSizeCaption,"잠김 상태 확인","MIME 형식 가져오기"};
            int offset=form.Children.Count/2;int[] order=CollectionOrder.ColumnMajor(fields.Length,2);
            for(int i=0;i<fields.Length;i++) form.Children.Add(new TextBlock{Text=fields[order[i]],FontWeight=FontWeights.Bold,
                Margin=new Thickness(0,8,0,4),Foreground=System.Windows.Media.Brushes.Gray});
            try
            {
                // Maps each caption to a pair of child indices relative to offset. The last
                // callback appends a line saying the fill finished, and closing the dialog ends
                // the fill quietly.
                await SharedEntrySet.FillPropertyRowsAsync(form,entries,services.Shell,cts.Token,
                    (row,caption)=>caption switch{"캐시 상태 확인"=>new[]{0,1},SharedEntrySet.FolderSizeCaption=>new[]{2,3},
                     "잠김 상태 확인"=>new[]{4,5},_=>new[]{6,7}},offset,
                    lastCaption=>form.Children.Add(new TextBlock{Margin=new Thickness(0,6,0,6),
                        Text=lastCaption+" · 끝까지 진행했습니다"}));
            }
            catch(OperationCanceledException){}
        };
        dialog.ShowDialog();
    }
    /// <summary>
    /// When set, this replaces the associated-app launch entirely.
    /// </summary>
    internal Func<string,string,Task>? AssociatedAppLauncher { get; set; }
    /// <summary>
    /// When set, Windows sharing is skipped and this is called instead.
    /// </summary>
    internal Func<string[],Task>? ShareLauncher { get; set; }
    private async Task ShareSelection()=>await SharePaths(active.Selected.Select(e=>e.Path).ToArray());
    private async Task SharePaths(string[] paths)
    {
        // An empty selection shares nothing and shows no notice.
        if(paths.Length==0) return;
        if(ShareLauncher!=null) await ShareLauncher(paths);
        else await (share028??=new WindowsShare(this)).ShowAsync(paths);
        Notify("Windows 공유 창에 선택 항목을 전달했습니다.");
    }
    /// <summary>
    /// An empty id opens the shell's open-with dialog. Otherwise the app with that id is launched
    /// as a cancellable job.
    /// </summary>
    private async Task OpenRecommended(FilePane pane,string path,string id)
    {
        SetActive(pane);
        if(AssociatedAppLauncher!=null) await AssociatedAppLauncher(path,id);
        else if(id.Length==0) ShellInterop.OpenWith(path);
        else{await JobAsync("연결 앱 열기",async ct=>await AppAssociations.OpenAsync(path,id,ct));
            Notify("연결 프로그램에 열기를 요청했습니다.");}
    }
    private async void OnShareToolbar028(object sender,RoutedEventArgs e)=>await Safe(ShareSelection);
    /// <summary>
    /// Works only for a single file. The menu opens first and is filled afterwards, with a delegate
    /// that reports whether the menu is still open.
    /// </summary>
    private async void OnOpenWithToolbar028(object sender,RoutedEventArgs e)=>await Safe(async()=>
    {
        var pane=active;var entry=pane.Selected.SingleOrDefault();
        if(entry==null || entry.IsDirectory) return;
        var menu=PopupPresentation.CreateMenu();
        menu.PlacementTarget=OpenWithButton;menu.IsOpen=true;
        await pane.PopulateApps(menu,entry.Path,()=>menu.IsOpen);
    });
    private void OnPropertiesToolbar028(object sender,RoutedEventArgs e)=>ShowSelectionProperties();
    /// <summary>
    /// Share and properties need any selection; open-with needs exactly one file.
    /// </summary>
    private void UpdateShellToolbar()
    {
        if(ShareButton==null) return;
        ShareButton.IsEnabled=active.Selected.Count>0;
        OpenWithButton.IsEnabled=active.Selected.Count==1 && !active.Selected[0].IsDirectory;
        PropertiesButton.IsEnabled=active.Selected.Count>0;
    }
    /// <summary>
    /// The menu runs only while stillCurrent holds: same active pane, location and navigation id,
    /// and the same selection in the same order, compared without case. The state of the Shift key
    /// is passed along.
    /// </summary>
    private async Task ShowWindowsMenu(string[] paths)
    {
        if(paths.Length==0) return;
        var pane=active;string location=pane.Location;long navigationId=pane.NavigationId;
        var selection=pane.Selected.Select(f=>f.Path).ToArray();
        var p=System.Windows.Forms.Cursor.Position;nint owner=new WindowInteropHelper(this).Handle;
        await COMNativeShellContextMenu.ShowAsync(owner,paths,p.X,p.Y,Keyboard.Modifiers.HasFlag(
            ModifierKeys.Shift),default,probeOnly:false,current:()=>
            !disposed && ReferenceEquals(active,pane) && pane.Location==location &&
            pane.NavigationId==navigationId && pane.Selected.Select(f=>f.Path).SequenceEqual(
                selection,StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Only rooted locations are allowed, and a cancelled prompt returns null and stops. The folder
    /// is created off the UI thread, then panes showing the parent refresh and the returned path is
    /// selected.
    /// </summary>
    private async Task NewFolder(FilePane pane)
    {
        string parent=pane.Location;if(!Path.IsPathRooted(parent)) return;
        string? name=Dialogs.Prompt(this,"새 폴더","폴더 이름","새 폴더",false);if(name==null)return;
        string path=await Task.Run(()=>services.Files.Create(parent,name,directory:true));
        await RefreshMatchingAsync(parent);pane.Select(path);
    }
    /// <summary>
    /// Test hook that replaces shortcut resolution and skips verification.
    /// </summary>
    internal Func<string,Task<ShortcutTarget>>? ShortcutResolverOverride{get;set;}
    /// <summary>
    /// Runs once per shortcut path through OpenFileOnceAsync. Navigation is rechecked before and
    /// after resolving, and the target is verified unless the resolver is overridden.
    /// </summary>
    private Task OpenShortcutAsync028(FileEntry entry)
    {
        var pane=active;var model=session;long revision=pane.NavigationId;
        return OpenFileOnceAsync("shortcut:"+entry.Path,async()=>
        {
            if(session!=model || revision!=pane.NavigationId) return;
            var target=ShortcutResolverOverride!=null
                ?await ShortcutResolverOverride(entry.Path)
                :await ShortcutResolver.ResolveAsync(entry.Path);
            if(revision!=pane.NavigationId || (ShortcutResolverOverride==null && 
                !ShortcutResolver.Verify(entry.Path,target))) throw new IOException("바로 가기가 바뀌어 열 수 없습니다.");
            // Folders are navigated to. Files the shell can navigate open in the pane by display
            // name, other rooted files are opened, and anything else throws.
            if(target.Kind==ShortcutTargetKind.Directory && Path.IsPathRooted(target.Path))
                await NavigateAsync(target.Path,pane);
            else if(target.Kind==ShortcutTargetKind.File && Path.IsPathRooted(target.Path) &&
                ShellInterop.CanNavigateObject(target.ShellDisplayName,target.Parsing ?? ""))
                await NavigateAsync(target.ShellDisplayName,pane);
            else if(target.Kind==ShortcutTargetKind.File && Path.IsPathRooted(target.Path))
                ShellInterop.OpenPath(target.Path,ShortcutResolverOverride!=null);
            else throw new NotSupportedException("열 수 없는 바로 가기 대상입니다: "+target.ShellDisplayName);
        });
    }
    /// <summary>
    /// Swapping needs a live window, a split session and a visible right pane.
    /// </summary>
    public bool CanSwapPanes=>!disposed&&session.Split&&RightPane.Visibility==Visibility.Visible;
    private async void OnSwapPanesToolbar029(object sender,RoutedEventArgs e)
        =>await Safe(SwapPanesAsync);
    /// <summary>
    /// Looks the button up by name and does nothing if it is absent.
    /// </summary>
    public void UpdateSwapPanesButton()
    {
        if(FindName("SwapPanesButton") is System.Windows.Controls.Button button)
        {
            button.IsEnabled=CanSwapPanes;
            button.ToolTip="좌우 패널 바꾸기 · 위치, 선택, 보기와 이동 기록을 함께 교환";
        }
    }
    /// <summary>
    /// Swaps the session's history, index and paths, then the controls themselves, so each view
    /// moves together with its own history.
    /// </summary>
    public Task SwapPanesAsync()
    {
        Dispatcher.VerifyAccess();
        if(!CanSwapPanes) return Task.CompletedTask;
        var left=LeftPane;var right=RightPane;
        // Reads the grid columns before the fields are exchanged.
        int leftColumn=Grid.GetColumn(left);int rightColumn=Grid.GetColumn(right);
        // Bumped before the exchange, so anything compared against the earlier restore generation
        // sees a change.
        sessionRestoreGeneration++;

        // Tabs own path/history/selection. Exchange that owned state, not two
        // control Location strings, so future Back/Close/new-tab actions remain
        // attached to the panes that were actually moved.
        (session.History,session.RightHistory)=(session.RightHistory,session.History);
        (session.HistoryIndex,session.RightHistoryIndex)=(session.RightHistoryIndex,session.HistoryIndex);
        // The paths come from the controls' current locations, not from the session.
        session.Path=right.Location;session.RightPath=left.Location;

        // Unregisters both names first, because registering a name that is already in the scope
        // throws.
        UnregisterName("LeftPane");UnregisterName("RightPane");
        LeftPane=right;RightPane=left;
        LeftPane.Name="LeftPane";RightPane.Name="RightPane";
        RegisterName("LeftPane",LeftPane);RegisterName("RightPane",RightPane);
        // The former right control takes the left column, so the panes trade places on screen.
        Grid.SetColumn(LeftPane,leftColumn);Grid.SetColumn(RightPane,rightColumn);
        KeyboardNavigation.SetTabIndex(LeftPane,0);
        KeyboardNavigation.SetTabIndex(RightPane,1);
        UpdateTabHeader();UpdateAddress();UpdateStatus();UpdateSwapPanesButton();
        return Task.CompletedTask;
    }
}
