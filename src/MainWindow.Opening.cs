/*
 * Handles this main-window part's work: clipboard status, closing a split pane, the breadcrumb
 * path bar and its address box, new windows, routing Copy/Cut/Paste to file operations, opening
 * entries, and a serial queue of folder-index jobs. Opening an entry picks a route: folders
 * navigate, shortcuts get their own handling, PDF/HWP/HWPX go to an owned viewer, and everything
 * else goes to the associated app. Viewer and shell opens pass through OpenFileOnceAsync, keyed by
 * path in fileOpenRequests, so a repeated request waits instead of launching twice. Index requests
 * are keyed, deduplicated, queued and run one by one, with the disposed flag stopping the queue.
 */
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Linq;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
namespace AIExplorer;
public partial class MainWindow
{
    /// <summary>
    /// Can be raised off the UI thread, so it first reposts itself to the dispatcher. The disposed
    /// check and every control update then run on the UI thread. The status line is hidden whenever
    /// the clipboard state holds no paths.
    /// </summary>
    private void ClipboardChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ClipboardChanged);
            return;
        }

        if (disposed)
            return;

        LeftPane.RefreshClipboard();
        RightPane.RefreshClipboard();
        ClipboardStatus211.Text = ClipboardState.Status;
        ClipboardStatus211.Visibility = ClipboardState.Paths.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Does nothing unless split. Closing the left pane moves the right pane's folder and history
    /// into the left pane, which stays as the single pane. Closing the right pane only turns the
    /// split off.
    /// </summary>
    public async Task CloseSplitPaneAsync(FilePane pane)
    {
        if (!session.Split)
            return;
        if (ReferenceEquals(pane, LeftPane))
        {
            // The right pane's location, history and index are captured before navigation, because
            // navigating the left pane can change session history.
            string remaining = RightPane.Location;
            List<string> history = session.RightHistory.ToList();
            int index = session.RightHistoryIndex;
            // A search running in the right pane is cancelled, since that pane is about to
            // disappear.
            if (ReferenceEquals(searchingPane, RightPane))
                CancelSearch();
            await NavigateAsync(remaining, LeftPane);
            // Overwrites whatever the navigation recorded with the right pane's history. An empty
            // history becomes a one-entry list holding the remaining folder, at index 0.
            session.History = history.Count > 0 ? history : [remaining];
            session.HistoryIndex = history.Count > 0 ? index : 0;
        }
        SetSplit(false);
        UpdateHistoryButtons();
    }

    /// <summary>
    /// Swaps the breadcrumbs for the text box and selects the whole path, so typing replaces it.
    /// </summary>
    private void EditAddress()
    {
        BreadcrumbScroll.Visibility = Visibility.Collapsed;
        AddressBox.Visibility = Visibility.Visible;
        AddressBox.Focus();
        AddressBox.SelectAll();
    }
    /// <summary>
    /// The check is deferred until focus has settled. Breadcrumbs come back only if focus really
    /// left the address box, not if it moved inside it.
    /// </summary>
    private void OnAddressLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        => Dispatcher.BeginInvoke(() =>
        {
            if (!AddressBox.IsKeyboardFocusWithin)
            {
                AddressBox.Visibility = Visibility.Collapsed;
                BreadcrumbScroll.Visibility = Visibility.Visible;
            }
        });
    private void OnBreadcrumbBackground(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on the bar's empty background enter edit mode. Clicks on crumb buttons come
        // from other elements and navigate instead.
        if (e.OriginalSource is ScrollViewer
            or ScrollContentPresenter
            or StackPanel)
            EditAddress();
    }
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against SearchHint not yet being assigned when TextChanged fires.
        if (SearchHint != null)
            SearchHint.Visibility = SearchBox.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
        UpdateSearchClear();
    }
    /// <summary>
    /// Rebuilds only when the location changed or the bar is empty. A rooted path becomes a root
    /// crumb plus one crumb per segment, each tagged with the accumulated path. For example,
    /// C:\Users\Public\Docs gives C: (C:\), Users (C:\Users), Public (C:\Users\Public) and Docs.
    /// Every rooted crumb is followed by a chevron button.
    /// </summary>
    private void UpdateBreadcrumbs()
    {
        string location = active!.Location;
        if (breadcrumbLocation == location && Breadcrumbs.Children.Count > 0)
            return;
        breadcrumbLocation = location;
        Breadcrumbs.Children.Clear();
        // Adds one crumb button whose Tag is its destination. When arrow is set, it also adds a
        // chevron that lists that folder's subfolders on demand.
        void Part(string label, string destination, bool arrow)
        {
            Button button = new()
            {
                Content = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                Tag = destination,
                Padding = new Thickness(7, 3, 7, 3),
                MinHeight = 28,
                Margin = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "클릭하여 이동: " + destination
            };
            AutomationProperties.SetName(button, $"{label} 폴더로 이동");
            button.Click += OnPathCrumbClick;
            Breadcrumbs.Children.Add(button);
            if (!arrow)
                return;
            Button more = new()
            {
                Content = "\uE76C",
                Tag = destination,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 10, Width = 19, MinHeight = 28, Padding = new Thickness(2), Margin = new Thickness(0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                ToolTip = "하위 폴더: " + destination
            };
            // Subfolders are read at click time, so the menu shows the disk as it is now. Any
            // enumeration error is logged and shown as the empty-folder entry rather than thrown.
            more.Click += (_, _) =>
            {
                ContextMenu children = new();
                List<string> folders;
                try
                {
                    folders = Directory.EnumerateDirectories(destination)
                        .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase)
                        .ToList();
                }
                catch (Exception exception)
                {
                    AppendLog("path-children: " + exception.Message);
                    folders = [];
                }
                if (folders.Count == 0)
                {
                    children.Items.Add(new MenuItem { Header = "하위 폴더가 없습니다.", IsEnabled = false });
                }
                else
                {
                    // The menu is capped at 80 folders, sorted case-insensitively by current
                    // culture. A disabled ellipsis item marks that more exist.
                    foreach (string folder in folders.Take(80))
                    {
                        MenuItem item = new() { Header = Path.GetFileName(folder), Tag = folder };
                        // The foreach variable is fresh on each iteration, so each item navigates
                        // to its own folder. Failures go through Safe.
                        item.Click += (_, _) => _ = Safe(() => NavigateAsync(folder));
                        children.Items.Add(item);
                    }
                    if (folders.Count > 80) children.Items.Add(new MenuItem { Header = "…", IsEnabled = false });
                }
                children.PlacementTarget = more;
                children.IsOpen = true;
            };
            Breadcrumbs.Children.Add(more);
        }

        // A non-rooted location gets a single crumb with its display title and no chevron.
        if (!Path.IsPathRooted(location))
        {
            Part(LocationTitle(location), location, false);
            return;
        }
        // The label drops the trailing separator (C:\ shows as C:), but the destination keeps it.
        string root = Path.GetPathRoot(location)!;
        Part(root.TrimEnd(Path.DirectorySeparatorChar), root, true);
        string accumulated = root;
        string relative = Path.GetRelativePath(root, location);
        foreach (string part in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            // GetRelativePath returns "." when the location is the root itself, and that must not
            // add a second crumb.
            if (part == ".") continue;
            accumulated = Path.Combine(accumulated, part);
            Part(part, accumulated, true);
        }
        // Scrolling is deferred until the new crumbs are laid out, so the deepest folder stays in
        // view.
        _ = Dispatcher.BeginInvoke(() => BreadcrumbScroll.ScrollToRightEnd());
    }
    private void OnPathCrumbClick(object sender, RoutedEventArgs e)
    {
        // Leaves edit mode first, so the bar shows breadcrumbs while the clicked destination
        // loads.
        if (sender is not Button { Tag: string destination })
            return;
        e.Handled = true;
        AddressBox.Visibility = Visibility.Collapsed;
        BreadcrumbScroll.Visibility = Visibility.Visible;
        _ = Safe(() => NavigateAsync(destination));
    }
    /// <summary>
    /// The new window shares this window's services. It opens at the given folder, or at the active
    /// pane's folder, with the same size, offset 28 pixels down and right. Test windows are not
    /// activated.
    /// </summary>
    public MainWindow OpenNewWindow(string? location = null)
    {
        MainWindow window = new(services, location ?? active!.Location)
        {
            Testing = Testing,
            ShowActivated = !Testing,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Width = Width, Height = Height, Left = Left + 28, Top = Top + 28
        };
        window.Show();
        return window;
    }
    private void OnNewWindow(object sender, RoutedEventArgs e)
        => OpenNewWindow();
    /// <summary>
    /// Exits early once disposed, and otherwise reposts itself to the UI thread before touching the
    /// preview pane.
    /// </summary>
    private void OnCredentialChanged()
    {
        if (disposed)
            return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnCredentialChanged);
            return;
        }
        PreviewPane.RefreshCredentialState();
    }
    private void UpdateSplitButton()
    {
        UpdateSwapPanesButton();
        // Resource references, not fixed brushes, so the button follows theme changes while
        // showing the split state.
        CompareButton.SetResourceReference(Control.BackgroundProperty, session.Split ? "ExplorerSelection" : "ExplorerSurface");
        CompareButton.SetResourceReference(Control.BorderBrushProperty, session.Split ? "ExplorerAccent" : "ExplorerBorder");
        CompareButton.BorderThickness = new Thickness(session.Split ? 1 : 0);
        CompareButton.ToolTip = session.Split ? "좌우 폴더 보기 끄기" : "좌우 폴더 보기 켜기";
        AutomationProperties.SetHelpText(CompareButton,session.Split?"켜짐":"꺼짐");
    }
    private void InitializeFileCommands()
    {
        void ForbidPaneTextCommands(object _, CanExecuteRoutedEventArgs e)
        {
            if (e.OriginalSource is TextBoxBase || e.Source is TextBoxBase ||
                Keyboard.FocusedElement is TextBoxBase || PreviewPane.IsKeyboardFocusWithin)
                return;
            if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut ||
                e.Command == ApplicationCommands.Paste)
            {
                e.CanExecute = active!.Mode != "todo";
                e.Handled = true;
            }
        }
        CommandManager.AddPreviewCanExecuteHandler(this, ForbidPaneTextCommands);

        // Turns pane Copy/Cut/Paste into file clipboard operations, with CopyAsync(true) meaning
        // cut. Handled is set before the first await, because command routing finishes
        // synchronously while the async work continues.
        async void BridgePaneTextCommands(object _, ExecutedRoutedEventArgs e)
        {
            if (e.OriginalSource is TextBoxBase || e.Source is TextBoxBase ||
                Keyboard.FocusedElement is TextBoxBase || PreviewPane.IsKeyboardFocusWithin)
                return;
            if (e.Command == ApplicationCommands.Copy)
            {
                e.Handled = true;
                await Safe(() => CopyAsync(false));
            }
            else if (e.Command == ApplicationCommands.Cut)
            {
                e.Handled = true;
                await Safe(() => CopyAsync(true));
            }
            else if (e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true;
                await Safe(() => PasteAsync());
            }
        }
        CommandManager.AddPreviewExecutedHandler(this, BridgePaneTextCommands);
    }
    /// <summary>
    /// Exposes JobAsync under this name to other callers.
    /// </summary>
    internal Task RunOperationAsync(string label, Func<CancellationToken, Task> action)
        => JobAsync(label, action);

    /// <summary>
    /// These hooks replace the document resolver, the shell launchers and the foreground platform
    /// when set. When null, the built-in paths are used.
    /// </summary>
    internal Func<FileEntry, CancellationToken, Task<string?>>? DocumentPathResolverOverride { get; set; }
    internal Func<string, Task>? AssociatedFileLauncherOverride { get; set; }
    internal Func<string, nint, Task<AssociatedLaunch>>? OwnedAssociatedLauncherOverride { get; set; }
    internal IForegroundPlatform? ForegroundPlatformOverride { get; set; }
    /// <summary>
    /// Any pending selection preview is cancelled before a file opens. Only the three viewer
    /// extensions reach the PDF window; other files go to the associated app.
    /// </summary>
    internal async Task OpenEntryAsync(FileEntry entry)
    {
        if (entry.IsDirectory)
        {
            await NavigateAsync(entry.Path);
        }
        else if (entry.Extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            await OpenShortcutAsync028(entry);
        }
        else
        {
            selectionPreview?.Cancel();
            string extension = entry.Extension;
            bool internalViewer = extension is ".pdf" or ".hwp" or ".hwpx";
            if (!internalViewer)
            {
                await OpenAssociatedFileAsync(entry);
                return;
            }
            using ForegroundRequest focus = ForegroundRequest.Capture(
                new System.Windows.Interop.WindowInteropHelper(this).Handle,
                ForegroundPlatformOverride);
            // Reuse only an established window. While it is still resolving, wait on the
            // path-specific gate; otherwise a duplicate open would start a new resolution.
            if (fileViewerWindows.TryGetValue(entry.Path, out PdfWindow? existingViewer) &&
                existingViewer.IsVisible)
            {
                // A visible viewer whose readiness already finished as false is closed and rebuilt
                // below. One that is still loading or ready is just brought forward.
                if (existingViewer.WhenReady.IsCompletedSuccessfully &&
                    !existingViewer.WhenReady.Result)
                {
                    existingViewer.Close();
                }
                else
                {
                    await PresentViewer(existingViewer, entry.Name, focus);
                    return;
                }
            }
            // A PDF the preview already shows opens at its page and zoom, without resolving again.
            if (PreviewPane.HasPreparedPdf(entry) && PreviewPane.OpenViewer(false) is PdfWindow prepared)
            {
                RegisterFileViewer(entry.Path, prepared);
                await PresentViewer(prepared, entry.Name, focus);
                await prepared.WhenReady;
                return;
            }
            // The "viewer:" prefix keeps viewer opens separate from "shell:" opens of the same
            // path in the once-only gate.
            await OpenFileOnceAsync("viewer:" + entry.Path, async () =>
            {
                // Waits until the preview pane has released this file before resolving it for the
                // viewer.
                await PreviewPane.CancelPendingLoadAndWaitAsync(entry.Path);
                string? source = await ResolveOpenDocumentAsync(entry, CancellationToken.None);
                if (source == null)
                {
                    Notify("HWP/HWPX 파일을 여는 중 문제가 발생했습니다 · " + entry.Name);
                    return;
                }
                // A source that is already a PDF is used directly. Otherwise the conversion target
                // is a new GUID-named temp file, so concurrent conversions never share an output
                // path.
                string pdfPath = PdfWindow.IsPdfDocument(source) ? source : Path.Combine(
                    Path.GetTempPath(), $"AIExplorer_{Guid.NewGuid():N}.pdf");
                PdfWindow window = new(source, entry.Name, pdfPath, true)
                {
                    IsolatedSource = entry.Path != source,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Width = 720,
                    Height = 820,
                    Left = Left + 48,
                    Top = Top + 48
                };
                // Registered before it is shown, so a repeated open finds it in fileViewerWindows
                // and reuses it instead of creating another.
                RegisterFileViewer(entry.Path, window);
                window.Show();
                await PresentViewer(window, entry.Name, focus);
                // The gate stays held until readiness is known, so a duplicate open waits rather
                // than racing. A viewer that fails to become ready is closed.
                bool ready = await window.WhenReady;
                if (!ready)
                    window.Close();
            });
        }
    }

    /// <summary>
    /// Asks the captured request to raise the viewer, passing this process id. Any outcome other
    /// than Foregrounded becomes a user notice, unless the window has been disposed meanwhile.
    /// </summary>
    private async Task PresentViewer(PdfWindow window, string name, ForegroundRequest focus)
    {
        ForegroundResult result = await focus.RaiseAsync(
            new System.Windows.Interop.WindowInteropHelper(window).Handle,
            (uint)Environment.ProcessId);
        if (!disposed && result != ForegroundResult.Presented)
            ForegroundNotice(result, name);
    }

    /// <summary>
    /// Maps each unsuccessful foreground result to its own notice. Results not listed here show
    /// nothing.
    /// </summary>
    private void ForegroundNotice(ForegroundResult result, string name)
    {
        if (result == ForegroundResult.UserMoved)
            Notify($"다른 작업으로 이동하여 이전 문서의 전면 전환을 생략했습니다 · {name}");
        else if (result == ForegroundResult.Denied)
            Notify($"Windows가 전면 표시를 제한했습니다. 작업 표시줄에서 문서 창을 선택해 주세요 · {name}");
        else if (result == ForegroundResult.Unconfirmed)
            Notify($"열기 요청을 전달했습니다. 대상 앱이 앞에 나타나지 않으면 작업 표시줄에서 선택해 주세요 · {name}");
    }

    /// <summary>
    /// The override is used when set and it returns a task. Otherwise the preview pane resolves the
    /// PDF.
    /// </summary>
    private Task<string?> ResolveOpenDocumentAsync(
        FileEntry entry, CancellationToken token)
        => DocumentPathResolverOverride?.Invoke(entry, token)
           ?? PreviewPane.ResolvePdfForViewerAsync(entry, token);
    /// <summary>
    /// The preview is cancelled synchronously before the gate, and awaited inside it. The owner
    /// handle is read on the UI thread before the asynchronous launch.
    /// </summary>
    internal Task OpenAssociatedFileAsync(FileEntry entry)
    {
        // Stopping the auxiliary preview worker immediately prevents stale preview UI
        // from remaining in front after the associated application is launched.
        selectionPreview?.Cancel();
        PreviewPane.CancelPendingLoad(entry.Path);
        var owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        return OpenFileOnceAsync("shell:" + entry.Path, async () =>
        {
            try
            {
                await PreviewPane.CancelPendingLoadAndWaitAsync(entry.Path);
                // Launch only through the supplied Explorer window. Without that
                // owner, an elevated Explorer can ignore a standard-user request.
                // Keep UIPI protection; briefly grant focus per message instead.
                await OpenOwnedAssociatedAsync(entry, owner);
            }
            catch (Exception exception)
            {
                // Failures are logged and reported here instead of thrown, so the gate releases
                // normally and callers do not fault.
                AppendLog("shell-open: " + exception.Message);
                Notify("연결된 앱에서 파일을 열지 못했습니다 · " + entry.Name);
            }
        });
    }
    /// <summary>
    /// A caller that finds the key pending awaits the first request and returns without running its
    /// own open. The completion always ends with true, even if open throws, so waiters are
    /// released; the exception reaches only the first caller.
    /// </summary>
    private async Task OpenFileOnceAsync(string path, Func<Task> open)
    {
        if (fileOpenRequests.TryGetValue(path, out Task? pending))
        {
            await pending;
            return;
        }
        // Continuations run asynchronously, so waiters do not resume inline inside the finally
        // block.
        TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Register synchronously so a simultaneous request cannot pass through both launches.
        fileOpenRequests[path] = completion.Task;
        try
        {
            await open();
        }
        finally
        {
            // The key is removed before the completion is signalled, so a resumed waiter that
            // retries starts a fresh open rather than finding the finished entry.
            fileOpenRequests.Remove(path);
            completion.TrySetResult(true);
        }
    }

    /// <summary>
    /// Reads the stored list (empty if none), drops entries with blank paths, and returns each
    /// through Copy().
    /// </summary>
    public IReadOnlyList<IndexFolderDefinition> RegisteredIndexFolders
        => services.Store.Get(IndexFoldersKey, new List<IndexFolderDefinition>())
            .Where(f => !string.IsNullOrWhiteSpace(f.Path)).Select(f => f.Copy()).ToArray();
    /// <summary>
    /// Makes the path full and drops the trailing separator, so D:\Data\ and D:\Data both become
    /// D:\Data.
    /// </summary>
    private static string IndexPath(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    /// <summary>
    /// Compares normalized paths case-insensitively. If normalizing throws for either path, it
    /// falls back to comparing the raw strings.
    /// </summary>
    private static bool SameIndexPath(string a, string b)
    {
        try { return string.Equals(IndexPath(a), IndexPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }
    private void SaveIndexFolders(IEnumerable<IndexFolderDefinition> definitions)
        => services.Store.Set(IndexFoldersKey, definitions.Select(f => f.Copy()).ToList());
    /// <summary>
    /// Throws if the normalized folder is missing, then opens the editor seeded with the matching
    /// definition or a new one. A null result means the edit was cancelled.
    /// </summary>
    public Task ConfigureFolderIndexAsync(string path)
    {
        path = IndexPath(path);
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException("인덱싱할 폴더를 찾지 못했습니다: " + path);
        var folders = RegisteredIndexFolders.ToList();
        var existing = folders.FirstOrDefault(f => SameIndexPath(f.Path, path));
        var edited = FolderIndexSettings.EditFolder(
            this, existing ?? new IndexFolderDefinition { Path = path }, startNow: true);
        if (edited is null)
            return Task.CompletedTask;
        // The store is re-read after the modal editor. Entries matching either the old or the
        // edited path are replaced by the single edited definition, which covers an edit that
        // moved the path.
        folders = RegisteredIndexFolders.ToList();
        folders.RemoveAll(f => SameIndexPath(f.Path, path) || SameIndexPath(f.Path, edited.Definition.Path));
        folders.Add(edited.Definition.Copy());
        SaveIndexFolders(folders);
        // Indexing starts without awaiting, and failures go through Safe. Otherwise only the saved
        // notice shows.
        if (edited.StartNow)
            _ = Safe(async () => await StartFolderIndexAsync(edited.Definition, searchOptions.IncludeArchives));
        else
            Notify("폴더별 인덱싱 설정을 저장했습니다.");
        return Task.CompletedTask;
    }
    /// <summary>
    /// Nothing is saved unless the dialog reports Saved. Enabled start requests are submitted
    /// together, but StartFolderIndexAsync queues them, so they still run one at a time.
    /// </summary>
    public async Task ShowFolderIndexSettingsAsync()
    {
        FolderIndexSettings dialog = new(this, RegisteredIndexFolders);
        dialog.ShowDialog();
        if (!dialog.Saved) return;
        SaveIndexFolders(dialog.Definitions);
        if (dialog.StartRequests.Count == 0)
            Notify("폴더별 인덱싱 설정을 저장했습니다.");
        else
            await Task.WhenAll(dialog.StartRequests.Where(f => f.Enabled).Select(f => StartFolderIndexAsync(f, searchOptions.IncludeArchives)));
    }
    /// <summary>
    /// With no enabled folders, this opens the settings dialog instead of indexing.
    /// </summary>
    public async Task IndexRegisteredFoldersAsync()
    {
        var folders = RegisteredIndexFolders.Where(f => f.Enabled).ToArray();
        if (folders.Length == 0) { await ShowFolderIndexSettingsAsync(); return; }
        await Task.WhenAll(folders.Select(f => StartFolderIndexAsync(f, searchOptions.IncludeArchives)));
    }
    /// <summary>
    /// Returns a cancelled task once disposed, and a completed, empty index result for a disabled
    /// folder. Otherwise it returns the task of the running, queued or newly queued job for the
    /// same key.
    /// </summary>
    public Task<JobProgress> StartFolderIndexAsync(IndexFolderDefinition definition, bool includeArchives = false)
    {
        if (disposed)
            return Task.FromCanceled<JobProgress>(new(true));
        IndexFolderDefinition folder = definition.Copy();
        folder.Path = IndexPath(folder.Path);
        folder.Extensions = string.Join("; ", SearchFilters.Extensions(folder.Extensions));
        if (!folder.Enabled)
            return Task.FromResult(new JobProgress { Type = "index", Current = folder.Path });
        // The key joins path, recursion flag, archive flag and the sorted extension list with
        // newlines. Two requests differing only in case or extension order therefore match as the
        // same job.
        string key = folder.Path + "\n" + folder.Recursive + "\n" + includeArchives + "\n" +
            string.Join(";", SearchFilters.Extensions(folder.Extensions).OrderBy(e => e, StringComparer.OrdinalIgnoreCase));
        // A duplicate of the running job shows the index window and shares that job's task. A
        // duplicate still in the queue shares its task.
        if (runningFolderIndex != null &&
            string.Equals(runningFolderIndex.Key, key, StringComparison.OrdinalIgnoreCase))
        {
            indexWindow?.Show();
            return runningFolderIndex.Completion.Task;
        }
        FolderIndexJob? pending = pendingFolderIndexes.FirstOrDefault(j =>
            string.Equals(j.Key, key, StringComparison.OrdinalIgnoreCase));
        if (pending is not null)
            return pending.Completion.Task;
        var job = new FolderIndexJob
        {
            Definition = folder,
            IncludeArchives = includeArchives,
            Key = key
        };
        pendingFolderIndexes.Enqueue(job);
        // Only one drainer runs at a time. Later requests just join the queue, and a notice
        // reports the waiting count.
        if (drainingFolderIndexes)
            Notify("인덱싱 대기열에 추가했습니다 · 대기 " + pendingFolderIndexes.Count + "개");
        else
        {
            drainingFolderIndexes = true;
            _ = DrainFolderIndexesAsync();
        }
        return job.Completion.Task;
    }
    /// <summary>
    /// Runs queued jobs one at a time until the queue is empty or the window is disposed.
    /// runningFolderIndex holds the current job for duplicate checks.
    /// </summary>
    private async Task DrainFolderIndexesAsync()
    {
        try
        {
            while (!disposed && pendingFolderIndexes.Count > 0)
            {
                FolderIndexJob request = pendingFolderIndexes.Dequeue();
                runningFolderIndex = request;
                try
                {
                    JobProgress result = await RunFolderIndexAsync(
                        request.Definition, request.IncludeArchives);
                    request.Completion.TrySetResult(result);
                    // A cancelled result, or an OperationCanceledException, cancels every job
                    // still waiting and stops the loop. Any other exception faults only that job,
                    // and the queue continues.
                    if (result.Cancelled)
                    {
                        CancelPendingFolderIndexes();
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    request.Completion.TrySetCanceled();
                    CancelPendingFolderIndexes();
                    break;
                }
                catch (Exception ex)
                {
                    request.Completion.TrySetException(ex);
                }
                finally
                {
                    runningFolderIndex = null;
                }
            }
        }
        finally
        {
            // Clearing the flag lets the next StartFolderIndexAsync start a new drainer.
            drainingFolderIndexes = false;
            // Shutdown can start while the current traversal observes its
            // cancellation. Drain only cancelled requests so they complete.
            if (disposed)
                CancelPendingFolderIndexes();
        }
    }

    /// <summary>
    /// Empties the queue, marking each waiting job cancelled so its awaiters complete.
    /// </summary>
    private void CancelPendingFolderIndexes()
    {
        while (pendingFolderIndexes.Count > 0)
            pendingFolderIndexes.Dequeue().Completion.TrySetCanceled();
    }

    internal Func<string, CancellationToken, Task>? BeforeFolderEnumerationForTests { get; set; }
}
