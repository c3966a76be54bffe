/*
 * Loads locations into the two panes, drives the delayed selection preview, moves through
 * back/forward history, keeps the maximized window fitted to its monitor, and builds the folder
 * tree's context menu. NavigateAsync registers a per-pane CancellationTokenSource, tagged with the
 * session that started it, and checks after every await that it is still the newest navigation
 * before touching pane rows or history. GoHistoryAsync reuses NavigateAsync without recording,
 * serialized by historyGate, and moves the history index only when its own navigation took effect.
 * Selection previews share selectionRequestGeneration and selectionPreview, so any newer selection
 * or navigation voids older loads. HandleMaximize is a window-message hook that anchors the
 * target monitor, and ScheduleMaximize coalesces adjustments that ApplyMaximize performs
 * after layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer;

public partial class MainWindow
{
    /// <summary>Navigates a live pane while preventing one whose session has been replaced from mutating current state or history.</summary>
    public async Task NavigateAsync(string location, FilePane? pane = null, bool record = true, bool activate = true)
    {
        // Normalizing first means the case-insensitive comparisons below and the history entries
        // all see the same spelling of a location.
        location = ExplorerLocation.Normalize(location);
        pane ??= active;
        // Every later staleness check compares against this snapshot, so switching sessions during
        // an await turns the rest of this call into a no-op.
        var model = session;
        if (disposed) return;
        // Iterates a copy so that whatever cancellation triggers can change the dictionary without
        // breaking the loop; only navigations owned by another session are cancelled here.
        foreach (var item in navigation.ToArray())
            if (navigationSessions.TryGetValue(item.Key, out var ownerSession) && ownerSession != model) item.Value.Cancel();
        if (searchingPane == pane) CancelSearch();
        var changedLocation = !string.Equals(pane.Location, location, StringComparison.OrdinalIgnoreCase);
        // The preview is cleared only when the visible pane really moves: a recorded navigation or
        // a new location. A silent reload of the same place keeps it.
        if (activate || active == pane) { if (record || changedLocation) CancelSelectionPreview(true); }
        // An in-place refresh: not recorded, same location, plain folder mode, rooted path. For
        // example, reloading C:\Data with record false keeps the old rows on screen, skips
        // streaming, and keeps NavigationId unchanged so selection previews tied to it survive.
        var retainRowsUntilComplete = !record && !changedLocation && pane.Mode.Length == 0 && Path.IsPathRooted(location);
        // Replaces any earlier navigation of this pane; the token, its owning session and the
        // navigating flag are registered together and removed together in finally.
        if (navigation.TryGetValue(pane, out var old)) old.Cancel();
        var cts = new CancellationTokenSource(); var token = cts.Token; navigation[pane] = cts; navigationSessions[pane] = model; navigatingPanes.Add(pane);
        var previousLocation = pane.Location;
        var previousMode = pane.Mode;
        // Snapshot used by the catch block to roll back. previousOwned is true only when this
        // session already owned the pane's rows.
        var previousEntries = pane.Entries.ToArray();
        var previousOwned = paneSessions.TryGetValue(pane, out var previousSession) && previousSession == model;
        var id = retainRowsUntilComplete ? pane.NavigationId : ++pane.NavigationId;
        try
        {
            // Unrecorded navigations start from the paths currently selected, compared
            // case-insensitively, so the selection can be restored after reload.
            var paths = record ? new HashSet<string>() : pane.Selected.Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (activate) active = pane;
            string mode = "";
            var resolved = location;
            List<FileEntry> entries;
            if (location == "todo") { entries = []; mode = "todo"; }
            else if (location is "home" or "recent") { entries = await Task.Run(() => location == "home" ? services.Files.Root() : services.Files.Recent(), cts.Token); mode = location; }
            else if (location == "favorites") { entries = await Task.Run(services.Files.Favorites, cts.Token); mode = "favorites"; entries = entries.OrderBy(e => e.Meta.FavoriteGroup).ThenBy(e => e.Meta.FavoriteOrder).ToList(); }
            else if (location.StartsWith("tag:", StringComparison.Ordinal)) { entries = await Task.Run(() => services.Files.Tagged(location[4..]), cts.Token); mode = "tag"; }
            else if (location == "computer") { mode = "computer"; entries = await Task.Run(services.Files.ComputerRoots, cts.Token); }
            else
            {
                // The pane switches to the resolved folder and the address bar updates before
                // enumeration, so the destination is visible while rows stream in.
                resolved = Path.GetFullPath(location);
                pane.Location = resolved;
                pane.Mode = "";
                LoadView(pane);
                if (!retainRowsUntilComplete) pane.SetEntries([], false);
                UpdateAddress();
                if (Testing && BeforeFolderEnumerationForTests is not null)
                    await BeforeFolderEnumerationForTests(resolved, token);
                // Re-checked after the test hook's await, because a newer navigation may have
                // started meanwhile.
                if (!Current()) return;
                var listing = await services.Files.ListStreamingAsync(
                    resolved,
                    retainRowsUntilComplete ? null : batch => Dispatcher.BeginInvoke(() =>
                    {
                        if (disposed || session != model || pane.NavigationId != id || !string.Equals(pane.Location, resolved, StringComparison.OrdinalIgnoreCase)) return;
                        pane.SetEntries(batch, false);
                        if (active == pane) { UpdateAddress(); UpdateStatus(); }
                    }), token);
                entries = listing.Items;
                // The listing's own path replaces the requested one for everything that follows,
                // including history and the folder watcher.
                resolved = listing.Path;
                if (Current() && listing.Errors.Count > 0) Notify($"{listing.Errors.Count}개 항목은 접근할 수 없습니다.");
            }
            // Single gate after every branch; a superseded navigation leaves the pane and history
            // untouched.
            if (!Current()) return;
            // Marks the pane's rows as owned by this session, which the catch block reads as
            // previousOwned on the next navigation.
            paneSessions[pane] = model;
            pane.Location = resolved;
            pane.Mode = mode;
            pane.LatestFirst = services.Settings.LatestFirst;
            LoadView(pane);
            // During an in-place refresh the earlier snapshot is dropped, so only the selection
            // present at completion is reapplied; selection changes the user made while the
            // refresh ran win.
            if (retainRowsUntilComplete) paths.Clear();
            foreach (var entry in pane.Selected) paths.Add(entry.Path);
            pane.SetEntries(entries, false);
            pane.SetSelectionPaths(paths, true);
            // Only real folders are watched, and only recorded visits are added to the recent
            // list.
            if (Directory.Exists(resolved)) { Watch(resolved); if (record) services.Store.Recent(resolved, "folder"); }
            if (searchCancel is null) LocationBanner.Visibility = Visibility.Collapsed;
            // Recorded navigation discards forward entries past the index, appends unless the last
            // entry is the same path, and points the index at the end. Example: [A,B,C] at index
            // 0, navigating to D gives [A,D] at index 1.
            if (pane == LeftPane) { model.Path = resolved; if (record) { model.History = model.History.Take(model.HistoryIndex + 1).ToList(); if (model.History.LastOrDefault() != resolved) model.History.Add(resolved); model.HistoryIndex = model.History.Count - 1; } UpdateTabHeader(); }
            else { model.RightPath = resolved; if (record) { model.RightHistory = model.RightHistory.Take(model.RightHistoryIndex + 1).ToList(); if (model.RightHistory.LastOrDefault() != resolved) model.RightHistory.Add(resolved); model.RightHistoryIndex = model.RightHistory.Count - 1; } else if (model.RightHistory.Count == 0) { model.RightHistory.Add(resolved); model.RightHistoryIndex = 0; } }
            UpdateAddress(); UpdateStatus();
            // The AI context always follows the pane's new location and selection, but the preview
            // is emptied only when the user actually moved.
            if (active == pane) { if (activate && (record || changedLocation)) PreviewPane.Empty(); PreviewPane.SetAiContext(pane.Location, pane.Selected); }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return; }
        catch
        {
            // A failure in a navigation that has already been superseded is swallowed, so it
            // cannot overwrite the pane that the newer navigation now owns.
            if (!Current()) return;
            // Keep exactly one visible generation: owned rows stay with the previous generation, while transient rows end with no rows instead of duplicating during retry.
            pane.Location = previousOwned ? previousLocation : location;
            pane.Mode = previousOwned ? previousMode : "";
            pane.SetEntries(previousOwned ? previousEntries : [], retainRowsUntilComplete);
            // After the rollback the pane counts as owned by this session, so a retry can restore
            // these rows if it fails too.
            paneSessions[pane] = model;
            UpdateAddress();
            // Rethrown after rollback so the caller still sees the failure.
            throw;
        }
        finally { if (navigation.TryGetValue(pane, out var current) && current == cts) { navigation.Remove(pane); navigationSessions.Remove(pane); navigatingPanes.Remove(pane); } cts.Dispose(); }
        // Staleness test used after every await; the local named active shadows the field and
        // holds the pane's registered token.
        bool Current() => !disposed && session == model && pane.Panel.Content is not null && pane.NavigationId == id &&
                          navigationSessions.TryGetValue(pane, out var owner) && owner == model &&
                          navigation.TryGetValue(pane, out var active) && ReferenceEquals(active, cts);
    }

    /// <summary>
    /// When set under Testing, replaces the background Fill used to resolve "path:" entries in
    /// LoadSelectionAsync.
    /// </summary>
    internal Func<FileEntry, CancellationToken, Task<FileEntry>>? SelectionIdentityForTests { get; set; }

    /// <summary>
    /// Counts preview loads that passed LoadSelectionAsync's first staleness check.
    /// </summary>
    public int PreviewLoadCount { get; private set; }

    private void CancelSelectionPreview(bool clear)
    {
        // Bumping the generation voids any LoadSelectionAsync still running, even one past its
        // token checks, because its Current() compares this value.
        selectionRequestGeneration++;
        selectionPreview?.Cancel();
        selectionPreview = null;
        var current = PreviewPane.Current;
        if (clear)
        {
            // Before clearing, the open PDF's view state is remembered for that path so it can be
            // restored when the file is shown again.
            if (current is not null && PreviewPane.HasPreparedPdf(current))
                PreviewPane.RememberPdfState(current.Path, PreviewPane.PdfView.State);
            PreviewPane.Empty();
        }
        else if (current is not null && !PreviewPane.PreviewReady)
            PreviewPane.CancelPendingLoad(current.Path);
    }

    private async Task ShowSelectionAsync(Views.FilePane pane)
    {
        // The AI context follows the selection immediately, ahead of the debounce below.
        if (pane == active)
        {
            PreviewPane.SetAiContext(pane.Location, pane.Selected);
            if (pane.Selected.Count > 0 && aiWorkWindow is not null) DockAiWorkInPreview();
        }
        UpdateStatus();
        // Must run before the generation is read, so this request captures the value it bumped.
        CancelSelectionPreview(false);
        var owner = session;
        var navigationId = pane.NavigationId;
        var request = selectionRequestGeneration;
        var cts = new CancellationTokenSource();
        selectionPreview = cts;
        try
        {
            // A 120 ms debounce: rapid selection changes cancel this delay through
            // CancelSelectionPreview, so only the last one loads.
            await Task.Delay(120, cts.Token);
            if (disposed || pane != active || session != owner || pane.NavigationId != navigationId ||
                !services.Settings.PreviewVisible) return;
            var entries = pane.Selected.ToArray();
            PreviewPane.SetAiSelection(entries);
            // Several entries get an aggregate view; an empty selection clears the preview;
            // exactly one goes on to the full load.
            if (entries.Length > 1)
            {
                await PreviewPane.ShowAggregate(entries, cts.Token);
                return;
            }
            var entry = entries.LastOrDefault();
            if (entry is null)
            {
                PreviewPane.Empty();
                return;
            }
            await LoadSelectionAsync(pane, entry, owner, navigationId, request, cts);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The field is cleared only if no newer request has replaced it.
            if (selectionPreview == cts) selectionPreview = null;
            cts.Dispose();
        }
    }

    private async Task LoadSelectionAsync(
        Views.FilePane pane,
        Core.FileEntry entry,
        Core.FolderSession owner,
        long navigationId,
        long request,
        CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        // The load stays valid only while this exact entry instance is the single selection of the
        // active pane, in the same session, navigation and request generation.
        bool Current() => !disposed && selectionRequestGeneration == request && session == owner &&
                          pane.NavigationId == navigationId && ReferenceEquals(pane, active) &&
                          pane.Selected.Count == 1 && ReferenceEquals(pane.Selected.Single(), entry);
        if (!Current()) return;
        PreviewLoadCount++;
        // A "path:" identity marks an entry whose metadata is not filled yet; it is resolved off
        // the UI thread, and IO or access errors quietly abandon the preview.
        if (entry.Identity.StartsWith("path:", StringComparison.Ordinal))
        {
            try
            {
                Core.FileEntry resolved;
                if (Testing && SelectionIdentityForTests is not null)
                    resolved = await SelectionIdentityForTests(entry, token);
                else resolved = await Task.Run(() =>
                {
                    services.Files.Fill(entry, false);
                    return entry;
                }, token);
                // Metadata is copied onto the entry only if the request is still current, so a
                // stale resolve never alters rows.
                if (!Current()) return;
                entry.Meta = resolved.Meta;
                entry.Identity = resolved.Identity;
                entry.UpdateSearchHit(entry);
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { return; }
            catch (UnauthorizedAccessException) { return; }
        }
        if (!Current()) return;
        // The search hit's page and label, when present, are passed so the preview can open at the
        // hit.
        await PreviewPane.ShowAsync(entry, entry.Hit?.Page, entry.Hit?.Label);
        if (!Current())
        {
            // If superseded while loading, the preview is emptied only when it still shows this
            // entry and this call is still the registered preview, so a newer preview is not
            // wiped.
            if (selectionPreview == cancellation && PreviewPane.Current == entry) PreviewPane.Empty();
            return;
        }
        if (PreviewPane.Current?.Path != entry.Path) return;
        if (entry.Hit is not null && entry.Extension == ".pdf")
        {
            // For a PDF with a search hit, the first non-negated term of the parsed search box
            // query is searched for inside the document.
            var raw = DocumentService.ParseQuery(SearchBox.Text).SelectMany(g => g).FirstOrDefault(t => !t.Negated).Item2;
            if (!string.IsNullOrEmpty(raw) && Current()) await PreviewPane.PdfView.FindAsync(raw, false);
        }
    }

    public async Task GoHistoryAsync(int delta)
    {
        var model = session; var pane = active;
        // The session and pane are captured before the gate, and the session is re-checked inside
        // it, so queued side-button clicks cannot apply to a tab opened in between.
        await historyGate.WaitAsync();
        try
        {
            if (session != model) return;
            var items = pane == LeftPane ? model.History : model.RightHistory;
            var index = (pane == LeftPane ? model.HistoryIndex : model.RightHistoryIndex) + delta;
            if (index < 0 || index >= items.Count) return;
            var expectedPath = items[index];
            // A history move counts only if NavigateAsync incremented NavigationId exactly once
            // and the pane ended at that path. Example: [A,B] at index 1 with delta -1 targets A
            // and sets the index to 0 only on success.
            var expectedNavigation = pane.NavigationId + 1;
            await NavigateAsync(expectedPath, pane, false);
            if (session != model || pane.NavigationId != expectedNavigation || !string.Equals(pane.Location, expectedPath, StringComparison.OrdinalIgnoreCase)) return;
            if (pane == LeftPane) model.HistoryIndex = index; else model.RightHistoryIndex = index;
            UpdateHistoryButtons();
        }
        finally { historyGate.Release(); }
    }
    void UpdateHistoryButtons()
    {
        var items = active == LeftPane ? session.History : session.RightHistory;
        var i = active == LeftPane ? session.HistoryIndex : session.RightHistoryIndex;
        // Back needs an entry before the index; Forward needs one after it.
        BackButton.IsEnabled = i > 0;
        ForwardButton.IsEnabled = i < items.Count - 1;
    }
    void OnHistoryMouse(object sender, MouseButtonEventArgs e)
    {
        // XButton1 goes back and XButton2 goes forward; other buttons are ignored.
        if (e.ChangedButton is not (MouseButton.XButton1 or MouseButton.XButton2)) return;
        DependencyObject? parent = e.OriginalSource as DependencyObject;
        // Walks up from the clicked element so history applies to the pane under the pointer.
        // VisualTreeHelper.GetParent throws for non-visual elements, which ends the walk.
        while (parent is not null)
        {
            if (parent is FilePane p) { SetActive(p); break; }
            try { parent = System.Windows.Media.VisualTreeHelper.GetParent(parent); } catch { break; }
        }
        // Mouse history navigation must not steal keyboard focus from the file grid.
        e.Handled = true;
        Safe(() => GoHistoryAsync(e.ChangedButton == MouseButton.XButton1 ? -1 : 1));
    }

    void OnHistoryMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The matching release is also handled, so no other handler reacts to the side button.
        if (e.ChangedButton is MouseButton.XButton1 or MouseButton.XButton2) e.Handled = true;
    }
    /// <summary>
    /// Unlike ShowSelectionAsync, this selects a path and loads its preview directly, with no
    /// debounce; cancelling first bumps the generation this request then captures.
    /// </summary>
    public async Task SelectPathAsync(string path, FilePane? pane = null)
    {
        pane ??= active;
        CancelSelectionPreview(false);
        SetActive(pane);
        pane.Select(path, true);
        UpdateStatus();
        var entry = pane.Entries.FirstOrDefault(e => e.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (entry is null || !services.Settings.PreviewVisible) return;
        var owner = session;
        var navigationId = pane.NavigationId;
        var request = selectionRequestGeneration;
        var cts = new CancellationTokenSource();
        selectionPreview = cts;
        try { await LoadSelectionAsync(pane, entry, owner, navigationId, request, cts); }
        catch (OperationCanceledException) { }
        finally { if (selectionPreview == cts) selectionPreview = null; cts.Dispose(); }
    }
    async Task OpenAiTabAsync()
    {
        // With nothing selected the AI work opens floating; otherwise it is docked in the preview,
        // the selection shown, and input focused.
        if (active.Selected.Count == 0) { OpenFloatingAiWork(); return; }
        DockAiWorkInPreview();
        await ShowSelectionAsync(active);
        PreviewPane.ShowCached();
        PreviewPane.FocusAiInput();
    }

    void InitializeMaximize()
    {
        // Captures the normal margin, minimum size and resize border before any maximize
        // adjustment changes them; the border falls back to 6 when no chrome is set.
        normalContentMargin = (Content as FrameworkElement)?.Margin ?? default;
        preferredMinWidth = MinWidth;
        preferredMinHeight = MinHeight;
        normalResizeBorder = WindowChrome.GetWindowChrome(this)?.ResizeBorderThickness ?? new Thickness(6);
        StateChanged += (_, _) => ScheduleMaximize();
    }

    /// <summary>
    /// Window-message hook; it claims only WM_GETMINMAXINFO and lets every other message continue.
    /// </summary>
    bool HandleMaximize(nint handle, int message, nint wp, nint lp, ref bool handled)
    {
        const int WmSysCommand = 0x0112;
        const long ScMaximize = 0xF030;
        const int WmGetMinMaxInfo = 0x0024;
        const int WmSettingChange = 0x001A;
        const int WmDisplayChange = 0x007E;
        const int WmDpiChanged = 0x02E0;
        const int WmWindowPosChanged = 0x0047;

        // The low four bits of the system command are masked off, so any form of the maximize
        // command records the monitor the window is on.
        if (message == WmSysCommand && (wp.ToInt64() & 0xFFF0) == ScMaximize)
            maximizeAnchor = MaximizeBounds211.ForWindow(handle);
        if (message == WmGetMinMaxInfo && lp != IntPtr.Zero)
        {
            var bounds = MaximizeBounds211.ForWindow(handle);
            if (bounds is null) return false;
            // While not yet zoomed, the anchor follows the window so maximizing targets its
            // current monitor.
            if (!MaximizeBounds211.IsZoomed(handle)) maximizeAnchor = bounds;
            var info = Marshal.PtrToStructure<MaximizeBounds211.MinMaxInfo>(lp);
            var (position, size) = MaximizeBounds211.Calculate(bounds.Monitor, bounds.Work);
            info.MaxPosition = new MaximizeBounds211.NativePoint { X = (int)position.X, Y = (int)position.Y };
            info.MaxSize = new MaximizeBounds211.NativePoint { X = (int)size.Width, Y = (int)size.Height };
            // The DPI is floored at 96, so the scale is never below 1. Example: at 144 DPI the
            // scale is 1.5 and a 800-DIP minimum width becomes 1200 pixels, capped at the
            // work-area width.
            var scale = Math.Max(96u, MaximizeBounds211.GetDpiForWindow(handle)) / 96d;
            info.MinTrackSize = new MaximizeBounds211.NativePoint
            {
                X = (int)Math.Min(bounds.Work.Width, Math.Ceiling(preferredMinWidth * scale)),
                Y = (int)Math.Min(bounds.Work.Height, Math.Ceiling(preferredMinHeight * scale))
            };
            Marshal.StructureToPtr(info, lp, false);
            handled = true;
            return true;
        }
        if (message is WmSettingChange or WmDisplayChange or WmDpiChanged)
        {
            // Display, setting or DPI changes invalidate the stored monitor, then re-fit the
            // window.
            maximizeAnchor = null;
            ScheduleMaximize();
        }
        else if (message == WmWindowPosChanged && MaximizeBounds211.IsZoomed(handle)) ScheduleMaximize();
        return false;
    }

    void ScheduleMaximize()
    {
        // The pending flag coalesces bursts into one dispatch at Loaded priority, after layout.
        // The applying flag blocks re-entry, because resizing here raises further position
        // messages.
        if (disposed || maxPending || maxApplying) return;
        maxPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            maxPending = false;
            ApplyMaximize();
        }));
    }

    void ApplyMaximize()
    {
        if (disposed || maxApplying) return;
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        // Treated as maximized only when both WPF and the native window agree.
        var maximized = WindowState == WindowState.Maximized && MaximizeBounds211.IsZoomed(handle);
        var current = MaximizeBounds211.ForWindow(handle);
        var target = (maximized ? maximizeAnchor : null) ?? current;
        if (target is null) return;
        maxApplying = true;
        try
        {
            var scale = Math.Max(96u, MaximizeBounds211.GetDpiForWindow(handle)) / 96d;
            // When restored, the minimum size stays 24 DIPs under the work area so the window
            // fits. Example: a 1280-pixel work area at scale 1.25 is 1024 DIPs, capping MinWidth
            // at 1000.
            var slack = maximized ? 0 : 24;
            MinWidth = Math.Min(preferredMinWidth, Math.Max(1d, target.Work.Width / scale - slack));
            MinHeight = Math.Min(preferredMinHeight, Math.Max(1d, target.Work.Height / scale - slack));
            var chrome = WindowChrome.GetWindowChrome(this);
            var border = maximized ? new Thickness(0) : normalResizeBorder;
            if (chrome is not null && chrome.ResizeBorderThickness != border)
            {
                // A frozen chrome cannot be modified, so a clone is attached to the window and
                // changed instead.
                if (chrome.IsFrozen)
                {
                    chrome = (WindowChrome)chrome.Clone();
                    WindowChrome.SetWindowChrome(this, chrome);
                }
                chrome.ResizeBorderThickness = border;
            }
            if (MaximizeCaption is not null)
            {
                MaximizeCaption.Content = maximized ? "\uE923" : "\uE922";
                MaximizeCaption.ToolTip = maximized ? "이전 크기로 복원" : "최대화";
            }
            if (!maximized)
            {
                if (Content is FrameworkElement restored) restored.Margin = normalContentMargin;
                maximizeAnchor = null;
                return;
            }
            // If the window was maximized onto a different monitor than the anchor, it is moved
            // onto the anchor's work area.
            if (current?.Handle != target.Handle)
                MaximizeBounds211.SetWindowPos(handle, IntPtr.Zero, (int)target.Work.Left, (int)target.Work.Top,
                    (int)target.Work.Width, (int)target.Work.Height, 0x234);
            var client = MaximizeBounds211.ClientPixels(handle);
            if (Content is FrameworkElement content && !client.IsEmpty)
            {
                // Content is padded by the insets so it stays inside the work area; the normal
                // margin is kept underneath.
                var insets = MaximizeBounds211.ContentInsets(client, target.Work, scale * 96d);
                content.Margin = new Thickness(
                    normalContentMargin.Left + insets.Left,
                    normalContentMargin.Top + insets.Top,
                    normalContentMargin.Right + insets.Right,
                    normalContentMargin.Bottom + insets.Bottom);
            }
            MaximizeBounds211.ClipMaximizedFrame(handle, target.Work);
            maximizeAnchor = null;
        }
        finally { maxApplying = false; }
    }

    /// <summary>
    /// Right-button down selects and focuses the node under the pointer while updatingTree is set,
    /// then restores the previous flag. The opening handler builds a fresh menu for that node's
    /// Tag, shows it itself, and clears the remembered node.
    /// </summary>
    void InitializeTreeContextMenu()
    {
        NavigationTree.ContextMenu = PopupPresentation.CreateMenu();
        NavigationTree.PreviewMouseRightButtonDown += (_, e) =>
        {
            treeContextNode = ParentTreeItem(e.OriginalSource as DependencyObject);
            if (treeContextNode is null) return;
            var wasUpdating = updatingTree;
            updatingTree = true;
            try
            {
                treeContextNode.IsSelected = true;
                treeContextNode.Focus();
            }
            finally { updatingTree = wasUpdating; }
        };
        NavigationTree.ContextMenuOpening += (_, e) =>
        {
            var node = treeContextNode ?? NavigationTree.SelectedItem as TreeViewItem;
            var menu = BuildTreeContextMenu(node?.Tag as string);
            NavigationTree.ContextMenu = menu;
            menu.PlacementTarget = (UIElement?)node ?? NavigationTree;
            menu.IsOpen = true;
            e.Handled = true;
            treeContextNode = null;
        };
    }

    /// <summary>
    /// Content elements are not visuals, so their parent is taken from ContentOperations;
    /// everything else goes through the visual tree.
    /// </summary>
    static TreeViewItem? ParentTreeItem(DependencyObject? item)
    {
        while (item is not null)
        {
            if (item is TreeViewItem node) return node;
            item = item is ContentElement element ? ContentOperations.GetParent(element) : VisualTreeHelper.GetParent(item);
        }
        return null;
    }
}
