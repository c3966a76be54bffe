/*
 * Runs the main two-pane window. It wires both file panes and the preview pane to handlers that
 * all go through Safe, so failures become status-bar text or dialogs. A window hook routes
 * back/forward commands, the capture hotkey and clipboard changes. Folder watchers debounce
 * file-system events into pane refreshes. Per-folder view options and a shared name-column width
 * are kept in services.Store. Due to-do items are shown in a non-activating notice that can snooze
 * them or open the to-do view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using AIExplorer.Interop;

namespace AIExplorer;

public partial class MainWindow : Window
{
    readonly Dictionary<FilePane, CancellationTokenSource> navigation = new();
    /// <summary>
    /// Keyed by folder path, ignoring case; Watch keeps one watcher per folder.
    /// </summary>
    readonly Dictionary<string, FileSystemWatcher> watchers = new(StringComparer.OrdinalIgnoreCase);
    FolderSession session = new();
    readonly List<FolderSession> closedTabs = new();
    SearchOptions searchOptions = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting WhenReady from running inline on the
    /// thread that completes it.
    /// </summary>
    readonly TaskCompletionSource<bool> initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
    string indexScopeId = "";
    public System.Exception? LastError { get; private set; }
    readonly LatestIndexProgress latestIndexProgress = new();
    string breadcrumbLocation = "";
    readonly Dictionary<string, Task> fileOpenRequests = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, PdfWindow> fileViewerWindows = new(StringComparer.OrdinalIgnoreCase);
    readonly Queue<FolderIndexJob> pendingFolderIndexes = new();
    readonly HashSet<FilePane> navigatingPanes = new();
    readonly Dictionary<FilePane, FolderSession> navigationSessions = new();
    readonly Dictionary<FilePane, FolderSession> paneSessions = new();
    readonly SemaphoreSlim historyGate = new(1, 1);
    readonly Dictionary<TreeViewItem, TreeFolderState> treeFolderStates = new();
    readonly List<RunningJob> runningJobs = new();
    readonly object progressGate = new();
    readonly Dictionary<string, JobProgress> pendingProgress = new();
    readonly Dictionary<FilePane, SearchOrigin> searchOrigins = new();
    public Task WhenReady => initialized.Task;
    public FilePane PrimaryPane => LeftPane;
    public FilePane SecondaryPane => RightPane;
    public DocumentPane DocumentPreview => PreviewPane;
    public FilePane ActivePane => active;
    public bool Testing { get; set; }

    readonly DispatcherTimer todoReminderTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// WindowProc restarts this 220 ms timer on every clipboard-change message.
    /// </summary>
    readonly DispatcherTimer clipboardRetry = new() { Interval = TimeSpan.FromMilliseconds(220) };

    /// <summary>
    /// The theme is applied before InitializeComponent, so it is in place when the XAML elements
    /// are built.
    /// </summary>
    public MainWindow(AppServices services, string initialLocation = "home")
    {
        this.services = services;
        ExplorerTheme.Apply(services.Settings.Theme);
        InitializeComponent();
        InitializeTodoReminders();
        InitializeCaptureCommands();
        InitializeMaximize();
        WireClipboard();
        LeftPane.ConfigureTodo(services);
        RightPane.ConfigureTodo(services);
        InitializeTreeContextMenu();
        VersionFooter.Text = AppInfo.Footer;
        PreviewPane.Initialize(services);
        ConfigureFeatureIcons();
        services.SettingsChanged += ApplySettingsTheme;
        services.Credentials.Changed += OnCredentialChanged;
        // Set before any pane event is wired, so SetActive and UpdateAddress always have a pane to
        // read.
        active = LeftPane;
        foreach (var pane in new[] { LeftPane, RightPane })
        {
            // The pane reads its Options from its first navigation on (the Mode setter already
            // does), so it gets them before anything reaches it.
            LoadView(pane);
            // Each handler is wrapped in Safe so an exception is reported instead of escaping the
            // event; RenameCommitRequested and NameColumnWidthChanged are bound directly without
            // it.
            pane.ClosePaneRequested += p => Safe(() => CloseSplitPaneAsync(p));
            pane.PathRequested += (target, path) => Safe(() => NavigateAsync(path, target, true, false));
            pane.AssociatedAppRequested += (target, path, appPath) => Safe(() => OpenRecommended(target, path, appPath));
            pane.Activated += SetActive; pane.SelectionUpdated += p => Safe(() => ShowSelectionAsync(p));
            pane.OpenRequested += (p, e) => Safe(() => OpenEntryAsync(e));
            pane.RenameCommitRequested += RenameFromPaneAsync;
            pane.ChooseFolder += p => Safe(() => ChooseLocationAsync(p));
            pane.ContextAction += (p, a) => Safe(() => ContextActionAsync(p, a));
            pane.FilesDropped += (target, paths, folder, move) => Safe(() => PasteAsync(paths, folder, move));
            pane.ViewChanged += SaveView;
            pane.NameColumnWidthChanged += SaveNameColumnWidth;
        }
        PreviewPane.OriginalOpenRequested += OpenAssociatedFileAsync;
        PreviewPane.ArchiveExtractRequested += p => Safe(() => ExtractSelectionAsync(new[] { p }, active));
        PreviewPane.ApiSetupRequested += ShowApiSetup;
        PreviewPane.AiDockRequested += DockAiWorkInPreview;
        PreviewPane.CloseRequested += () => HideAiWork(PreviewPane, true);
        PreviewPane.AiWorkRequested = RunAiWorkAsync;
        PreviewPane.SourceRequested += s => Safe(() => OpenSourceAsync(s));
        PreviewPane.EditRequested += e => Safe(() => EditMetadataAsync(e));
        PreviewPane.MetadataUpdated += e => Safe(() => UpdateDocumentMetadataAsync(e));
        PreviewPane.FileViewed += HandleViewerFileChange;
        PreviewPane.Notice += Notify;
        services.Files.Progress += UpdateProgress; services.Documents.Progress += UpdateProgress;
        // On activation, pending notes are flushed and preview links refresh only once ready is
        // set; errors here only reach the debug output.
        SourceInitialized += OnSourceReady; Activated += async (_, _) => { try { await services.Notes.FlushAsync(); if (ready) PreviewPane.ReloadAiConversation(false); } catch (Exception ex) { Debug.WriteLine(ex); } }; Loaded += async (_, _) => await WarmupAsync(initialLocation);
        PreviewKeyDown += OnKeys; PreviewMouseDown += OnHistoryMouse; PreviewMouseUp += OnHistoryMouseUp;
        InitializeFileCommands();
        // Clicking the job bar cancels the running job, clicking the status text acknowledges
        // LastError, and closing the window disposes everything.
        JobBar.MouseLeftButtonDown += (_, _) => CancelJob(); StatusText.MouseLeftButtonDown += (_, _) => AcknowledgeLastError(); Closed += async (_, _) => await DisposeAsync();
    }
    /// <summary>
    /// Does nothing while the window is hidden or when TakeReminders returns no items; otherwise it
    /// builds one notice listing every due item with its due time.
    /// </summary>
    void CheckTodoReminders()
    {
        if (!IsVisible) return;
        try
        {
            var todo = new TodoService(services.Store);
            var reminders = todo.TakeReminders(DateTime.Now);
            if (reminders.Count == 0) return;
            var body = new DockPanel { Margin = new Thickness(18) };
            var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            // The buttons are docked and added before the scroll viewer, so the list, as the last
            // child, fills the remaining space.
            DockPanel.SetDock(buttons, Dock.Bottom);
            body.Children.Add(buttons);
            var list = new StackPanel();
            body.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            foreach (var item in reminders)
                list.Children.Add(new TextBlock { Text = $"{item.Title}\n{item.Due:yyyy-MM-dd HH:mm}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 9) });
            // A minimized window gets an ownerless notice that appears in the taskbar;
            // ShowActivated false keeps it from taking focus.
            var minimized = WindowState == WindowState.Minimized;
            var notice = Dialogs.Create(minimized ? null : this, "내 할 일 알림", body, 490, 300);
            notice.ShowActivated = false;
            notice.ShowInTaskbar = minimized;
            buttons.Children.Add(Dialogs.Button("10분 뒤 알림", () =>
            {
                // Snoozes every item in this notice to ten minutes from the click, not just the
                // first.
                todo.Snooze(reminders.Select(task => task.Id), DateTime.Now.AddMinutes(10));
                notice.Close();
            }, false));
            buttons.Children.Add(Dialogs.Button("할 일 보기", () =>
            {
                notice.Close();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                Safe(async () =>
                {
                    await NavigateAsync("todo", active, true, true);
                    active.TodoView?.Select213(reminders[0].Id);
                });
            }, false));
            buttons.Children.Add(Dialogs.Button("닫기", notice.Close, false));
            notice.Show();
        }
        catch (Exception ex)
        {
            // Any failure while reading or showing reminders only updates the status text.
            Notify("할 일 알림을 확인하지 못했습니다. " + ex.Message);
        }
    }
    void OnMinimize(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    void OnMaximize(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
        // Read after the system command, so the caption glyph reflects the new state.
        MaximizeCaption.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }
    void OnCloseWindow(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);
    void OnSourceReady(object? sender, EventArgs e)
    {
        ShellInterop.ApplyWindowTheme(this);
        // The hook needs the window handle, which exists only once SourceInitialized fires.
        source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source.AddHook(WindowProc);
        AddClipboardFormatListener(source.Handle);
        ExplorerWindows.Attach(this, source.Handle);
    }
    IntPtr WindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The maximize handler gets the first chance; when it handles a message, nothing else is
        // checked.
        if (HandleMaximize(hwnd, message, wParam, lParam, ref handled)) return IntPtr.Zero;
        // A clipboard change refreshes the shared clipboard state and restarts the retry timer.
        if (message == 0x031D) { ClipboardState.Refresh(); clipboardRetry.Start(); }
        if (message == 0x0319)
        {
            // The command sits in the high word of lParam; for example, command 1 calls
            // GoHistoryAsync(-1) and command 2 calls GoHistoryAsync(1), and both return 1 as
            // handled. Any other command falls through unhandled.
            var command = (int)((lParam.ToInt64() >> 16) & 0x07FF);
            if (command is 1 or 2) { handled = true; Safe(() => GoHistoryAsync(command == 1 ? -1 : 1)); return new IntPtr(1); }
        }
        // Only the hotkey registered under CaptureHotkey starts a capture.
        if (message == 0x0312 && wParam.ToInt32() == CaptureHotkey) { handled = true; Safe(CaptureAsync); }
        return IntPtr.Zero;
    }
    /// <summary>
    /// Catch order matters: cancellation only posts a notice and leaves LastError alone, and a
    /// missing AI key opens setup. AI request errors are stored and shown by title. When Testing is
    /// set, both AI and general errors skip their dialogs.
    /// </summary>
    public async Task Safe(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { Notify("작업을 중단했습니다."); }
        catch (AiKeyRequiredException) { ShowApiSetup(); }
        catch (AiRequestException detail)
        {
            LastError = detail;
            Notify(detail.Title);
            // If the settings dialog returns true, the tree, AI status and panes are rebuilt to
            // pick up the new settings.
            if (!Testing) AiErrorDialog.Show(this, detail, ShowApiSetup, () => { if (SettingsDialog.Show(this, services)) { BuildTree(); UpdateAiStatus(); Safe(RefreshAsync); } });
        }
        catch (System.Exception ex)
        {
            LastError = ex;
            Notify(ex.Message);
            if (!Testing)
            {
                Dialogs.Message(this, ex.Message, "AI탐색기");
            }
        }
    }
    void SetActive(FilePane pane)
    {
        // Re-activating the current pane is a no-op; the selection preview is shown only once
        // ready is set.
        if (ReferenceEquals(active, pane)) return;
        active = pane;
        UpdateAddress();
        UpdateStatus();
        if (ready) Safe(() => ShowSelectionAsync(pane));
    }
    void UpdateAddress()
    {
        if (disposed) return;
        // Rooted paths show as they are, and known virtual locations get display names. For
        // example "tag:work" shows the tag prefix text plus "work", and any other string shows
        // raw.
        AddressBox.Text = Path.IsPathRooted(active.Location) ? active.Location : active.Location == "todo" ? "내 할 일" : active.Location == "home" ? "홈" : active.Location == "favorites" ? "즐겨찾기" : active.Location == "recent" ? "최근 항목" : active.Location == "computer" ? "내 PC" : (active.Location.StartsWith("tag:") ? "태그 · " + active.Location[4..] : active.Location);
        SearchBox.ToolTip = Path.IsPathRooted(active.Location) ? Path.GetFileName(active.Location.TrimEnd('\\')) + "에서 검색" : "이 위치에서 검색";
        SearchHint.Text = (string?)SearchBox.ToolTip ?? "";
        UpdateBreadcrumbs();
        UpdateHistoryButtons();
        UpdateAcrossToolbar();
    }
    void UpdateStatus()
    {
        if (disposed) return;
        UpdateSearchClear();
        UpdateShellToolbar();
        UpdateArchiveToolbar();
        UpdateAcrossToolbar();
        UpdateSwapPanesButton();
        // While a job or search runs, the toolbars above still update, but the status text is left
        // for their progress messages.
        if (job != null || searchCancel != null) return;
        if (active.Mode == "todo")
        {
            StatusText.Text = "내 할 일 · 진행 중 " + (active.TodoView?.OpenCount ?? 0) + "개";
            return;
        }
        var sel = active.Selected;
        // The size part appears only if a selected entry is a file; the sum still covers every
        // selected entry.
        StatusText.Text = active.Entries.Count.ToString("N0") + "개 항목" + (sel.Count > 0 ? "   |   " + sel.Count + "개 선택" +
            (sel.Any(e => !e.IsDirectory) ? "   " + FormatSize(sel.Sum(e => e.Size)) : "") : "");
    }
    /// <summary>
    /// Examples: 1,048,576 gives "1.0 MB", 1536 gives "1.5 KB" and 1023 gives "1,023 B".
    /// </summary>
    static string FormatSize(long size) => size >= 1024 * 1024 ? $"{size / 1048576.0:N1} MB"
        : size >= 1024 ? $"{size / 1024.0:N1} KB" : $"{size:N0} B";
    public void Notify(string text)
    {
        if (disposed) return;
        // Calls from other threads, such as progress events, are re-posted to the UI thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Notify(text)); return; }
        StatusText.Text = text;
    }
    void UpdateAiStatus()
    {
        PreviewPane.RefreshCredentialState();
    }
    public void ShowApiSetup()
    {
        // The dialog is owned by the AI work window when it exists, so it opens over that window.
        AiConnectionDialog.Show(aiWorkWindow ?? this, services);
        UpdateAiStatus();
    }
    /// <summary>
    /// The width, including null, is stored once and pushed to both panes, so their name columns
    /// stay equal.
    /// </summary>
    void SaveNameColumnWidth(double? width)
    {
        services.Store.Set(NameColumnWidthSetting, width);
        LeftPane.SetSharedNameColumnWidth(width);
        RightPane.SetSharedNameColumnWidth(width);
    }
    void LoadView(FilePane p)
    {
        p.SetSharedNameColumnWidth(services.Store.Get<double?>(NameColumnWidthSetting, default));
        var all = services.Store.Get("folderViews", new Dictionary<string, FolderViewOptions>());
        // Keys are upper-cased, so "c:\docs" and "C:\Docs" share one entry; a folder with no entry
        // gets default options.
        p.Options = all.TryGetValue(p.Location.ToUpperInvariant(), out var o) ? o : new();
        // ShowOld is forced on whether the options were stored or new.
        p.Options.ShowOld = true;
    }
    void SaveView(FilePane p)
    {
        // Reads the whole dictionary, replaces this folder's entry and writes it all back.
        var all = services.Store.Get("folderViews", new Dictionary<string, FolderViewOptions>());
        all[p.Location.ToUpperInvariant()] = p.Options;
        services.Store.Set("folderViews", all);
    }
    Task OpenAsync(FileEntry entry) => OpenEntryAsync(entry);
}
