/*
 * Partial members of the main window that open a file in its associated app, check whether async
 * work is still current, list saved entries and drives, stream search hits into a pane and fill a
 * selection properties panel. Background work never touches controls directly: results cross to
 * the UI thread through the dispatcher or a timer and are dropped if the window is disposed or the
 * session, pane, navigation or generation has moved on. The guard predicates compare captured ids
 * and token sources against the live fields session, active, navigation, searchGeneration and
 * selectionRequestGeneration.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer;

public partial class MainWindow : Window
{
    async Task OpenOwnedAssociatedAsync(FileEntry entry, nint owner)
    {
        using ForegroundRequest ready = ForegroundRequest.Capture(owner,
            ForegroundPlatformOverride);
        using CancellationTokenSource deadline = new();
        TaskProgressWindow progress = new(this, "기본 앱 열기 대기", deadline, false);
        bool finished = false;
        ForegroundResult? result = null;
        // Waits 450 ms before showing the wait popup, so a launch that finishes sooner never
        // flashes it.
        async Task mark()
        {
            await Task.Delay(450).ConfigureAwait(true);
            if (finished || disposed) return;
            progress.Update(new JobProgress {
                Type = "wait",
                Current = entry.Name + "\nWindows와 연결 프로그램의 응답을 기다리고 있습니다."
                });
            progress.ShowForOwner();
        }
        // Fire-and-forget, so the launch below runs while the delay is pending.
        _ = mark();
        Notify("기본 앱 실행 요청 중 · " + entry.Name);
        try
        {
            if (AssociatedFileLauncherOverride is not null)
            {
                await AssociatedFileLauncherOverride(entry.Path);
                // The override gives no process to bring forward, so the outcome can only be
                // unconfirmed.
                result = ForegroundResult.Unconfirmed;
            }
            else
            {
                AssociatedLaunch associated;
                if (OwnedAssociatedLauncherOverride is not null)
                    associated = await OwnedAssociatedLauncherOverride(entry.Path, owner);
                else
                    associated = await ShellInterop.OpenOwnedAsync(entry.Path, owner);
                // The launch handle is disposed once the foreground attempt completes, and also
                // when disposal skips that attempt.
                using (associated)
                {
                    if (!disposed)
                        result = await ready.PresentProcessAsync(
                            associated.ProcessId).ConfigureAwait(true);
                }
            }
            // The recent-list write runs on the thread pool and only while the window is alive.
            if (!disposed) await Task.Run(() =>
                services.Store.Recent(entry.Path, "file"));
        }
        catch (Exception) when (disposed) { }
        finally
        {
            // Set before the popup finishes so a still-pending mark returns without showing it.
            finished = true;
            progress.Finish();
            if (!disposed) UpdateStatus();
        }
        // A notice appears only when a result exists and is not Presented, and never after
        // disposal.
        if (!disposed && result is not null
            && result != ForegroundResult.Presented)
            ForegroundNotice(result.Value, entry.Name);
    }
    /// <summary>
    /// Every condition must hold. The navigation entry for the pane must be this exact token
    /// source, so a newer navigation that replaced it makes older callbacks stale.
    /// </summary>
    bool Current(FolderSession model, FilePane target, long id,
        CancellationToken token, CancellationTokenSource cts) =>
        !disposed && session == model && id == target.NavigationId
        && !token.IsCancellationRequested
        && navigation.TryGetValue(target, out CancellationTokenSource? live)
        && live == cts;
    List<FileEntry> RecentEntries() =>
        services.Files.SavedEntries("recent", null);
    List<FileEntry> StarredEntries() =>
        services.Files.SavedEntries("favorites", null);
    /// <summary>
    /// Drops the first four characters of location, so a shorter string makes the range throw.
    /// </summary>
    List<FileEntry> TagEntries(string location) =>
        services.Files.SavedEntries("tag", location[4..]);
    List<FileEntry> DriveEntries()
    {
        List<FileEntry> drives = [];
        // Each drive has its own try, so a drive that throws is skipped and the rest are still
        // listed.
        foreach (DriveInfo drive in DriveInfo.GetDrives())
            try
            {
                if (!drive.IsReady) continue;
                FileEntry item = services.Files.Entry(drive.Name);
                // A labeled drive shows label and letter: label "Data" with Name "D:\" gives "Data
                // (D:)".
                item.Name = drive.VolumeLabel.Length > 0
                    ? drive.VolumeLabel + " (" + drive.Name[..2] + ")"
                    : drive.Name;
                drives.Add(item);
            }
            catch { }
        return drives;
    }
    void AppendBatch(FolderSession model, long id, FilePane target,
        CancellationToken token, CancellationTokenSource cts, List<FileEntry> batch) =>
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Checked again on the UI thread because the queued batch may run after navigation has
            // changed.
            if (!Current(model, target, id, token, cts)) return;
            target.AppendSearchResults(batch);
            if (active == target)
                Notify(target.Entries.Count.ToString("N0") + "개 불러오는 중…");
        });
    bool PreviewCurrent(CancellationToken token, CancellationTokenSource cancellation,
        long request, FolderSession model, FilePane pane, long navigationId) =>
        !disposed && !token.IsCancellationRequested
        && selectionPreview == cancellation
        && request == selectionRequestGeneration
        && session == model && pane == active
        && pane.NavigationId == navigationId
        && services.Settings.PreviewVisible;
    FileEntry FreshEntry(FileEntry entry) => services.Files.Entry(entry.Path);
    /// <summary>
    /// Item1 set means the term never matches here. Otherwise the hit text is checked
    /// case-insensitively.
    /// </summary>
    static bool HitContains(FileEntry entry, (bool, string) term) =>
        !term.Item1 && entry.Hit.Text.Contains(term.Item2,
            StringComparison.OrdinalIgnoreCase);
    bool PaneCurrent(FolderSession model, FilePane pane, long navigationId) =>
        !disposed && model == session && active == pane
        && pane.NavigationId == navigationId;
    void AddTreeItem(ContextMenu menu, string location, string label,
        string action, bool enabled = true)
    {
        MenuItem item = new() { Header = label, Tag = action, IsEnabled = enabled };
        PopupPresentation.Decorate(item, action);
        // TreeActionAsync is routed through Safe when the item is clicked.
        item.Click += (_, _) =>
            Safe(() => TreeActionAsync(location, action));
        menu.Items.Add(item);
    }
    (Func<Task> Names, Func<Task> Documents) Search(FilePane target,
        TaskProgressWindow popup, DispatcherTimer timer, CancellationTokenSource cts,
        string title, string query, SearchOptions options)
    {
        // Both producers enqueue from background work, and only the timer tick drains the queue on
        // the UI thread.
        ConcurrentQueue<FileEntry> queue = new();
        int examined = 0;
        // Snapshot of the generation, so ticks left on this timer stop appending once a newer
        // search starts.
        int revision = searchGeneration;
        void add(FileEntry entry)
        {
            if (!cts.IsCancellationRequested) queue.Enqueue(entry);
        }
        // Exchange keeps only the latest count reported, not a sum.
        void count(int value) => Interlocked.Exchange(ref examined, value);
        void flush()
        {
            if (revision != searchGeneration) return;
            List<FileEntry> batch = [];
            while (batch.Count < 120 && queue.TryDequeue(out FileEntry? item)) batch.Add(item);
            if (batch.Count > 0) target.AppendSearchResults(batch);
            popup.Update(new JobProgress { Type = "search",
                Done = target.Entries.Count,
                Current = Volatile.Read(ref examined).ToString("N0") + "개 확인 중" });
            LocationLabel.Text = $"{title} 검색 중 · {target.Entries.Count:N0}개 발견";
            StatusText.Text = $"검색 중 · {target.Entries.Count:N0}개 발견 · {Volatile.Read(ref examined):N0}개 확인";
        }
        timer.Tick += (_, _) => flush();
        async Task stream()
        {
            if (Testing && BeforeSearchScan is not null)
                await BeforeSearchScan(cts.Token);
            NameSearch.Stream(query, options, services.Files,
                services.Store, services.Settings,
                add, count, cts.Token);
        }
        Task documents() => services.Documents.SearchStreamingAsync(
            query, options, add, count, cts.Token);
        // Returns both producers unstarted. They share one queue and counter, so either or both
        // can feed the same pane.
        return (stream, documents);
    }
    /// <summary>
    /// Builds the handlers for a properties window: Loaded computes totals, Closed cancels and the
    /// close action closes the root's window.
    /// </summary>
    static (Action Close, EventHandler Closed, RoutedEventHandler Loaded) SelectionPropertiesHandlers(
        DockPanel root, StackPanel form, FileEntry[] entries, CancellationTokenSource cts)
    {
        void close() => Window.GetWindow(root).Close();
        async void loaded(object sender, RoutedEventArgs e)
        {
            form.Children.Add(new TextBlock { Text = "크기와 하위 파일을 합산하고 있습니다…" });
            try
            {
                // The sums run on the thread pool with the token, so closing the window can stop
                // them.
                SelectionProperties properties = await Task.Run(() =>
                    SelectionProperties.Calculate(entries, cts.Token), cts.Token);
                // Cancellation can arrive after the await, so results are dropped instead of
                // replacing the placeholder.
                if (cts.IsCancellationRequested) return;
                form.Children.Clear();
                foreach ((string label, string value) in properties.Rows())
                {
                    form.Children.Add(new TextBlock { Text = label,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 12, 0, 4) });
                    form.Children.Add(new TextBlock { Text = value,
                        TextWrapping = TextWrapping.Wrap });
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // An error message is shown only while the window is still open, and it appears
                // below the placeholder.
                if (!cts.IsCancellationRequested)
                    form.Children.Add(new TextBlock { Text = error.Message,
                        TextWrapping = TextWrapping.Wrap });
            }
        }
        // Closing cancels cts, which stops the calculation and suppresses any late output.
        return (close, (_, _) => cts.Cancel(), loaded);
    }
}
