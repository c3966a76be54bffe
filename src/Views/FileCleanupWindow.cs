/*
 * Builds, entirely in code, a window that asks FileCleanupService to scan one root folder for
 * groups of matching files, shows each group with its chosen keeper and per-file checkboxes, and
 * acts on the checked files. Scan, archive, delete and undo share one pattern: return early if
 * busy, lock the inputs through Busy(true), do the work, then Busy(false) and rescan so the lists
 * match the disk. Archive moves are recorded in operations, which undo later replays in reverse.
 * The one token source in work belongs to whichever action is running, and both the close button
 * and the Closing handler cancel it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;

namespace AIExplorer.Views;

public sealed class FileCleanupWindow : Window
{
    private readonly AppServices services;
    private readonly FileCleanupService cleanup;
    private readonly string rootPath;
    private readonly ListBox groups = new() { DisplayMemberPath = nameof(CleanupGroup.Label), BorderThickness = new Thickness(0) };
    private readonly DataGrid files = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        RowHeight = 34,
        EnableRowVirtualization = true,
        SelectionMode = DataGridSelectionMode.Single
    };
    private readonly TextBlock reason = new() { TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 0, 0, 10) };
    private readonly TextBlock status = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// The display path reaches through Entry to show each candidate's file name in the keeper
    /// combo.
    /// </summary>
    private readonly ComboBox keeper = new() { DisplayMemberPath = nameof(CleanupFile.Entry) + "." + nameof(FileEntry.Name), MinHeight = 34, Margin = new Thickness(0, 0, 10, 0) };
    private readonly CheckBox recursive = new() { Content = "하위 폴더 포함", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
    private readonly Button archive;
    private readonly Button confirm;
    private readonly Button rescan;
    private readonly Button undo;
    private readonly Button delete;
    /// <summary>
    /// Each archive move reported by the service is kept here across rescans, so undo can reverse
    /// moves from several archive runs, not only the latest one.
    /// </summary>
    private readonly List<Operation> operations = [];
    /// <summary>
    /// Cancellation source for the running action; it is disposed and replaced before each scan,
    /// archive or undo.
    /// </summary>
    private CancellationTokenSource? work;
    private List<CleanupGroup> result = [];
    /// <summary>
    /// True while ShowGroup resets the keeper combo, so the combo's SelectionChanged handler does
    /// not treat that programmatic change as a user choice.
    /// </summary>
    private bool changing;
    /// <summary>
    /// Blocks overlapping actions and turns the close button and window close into cancellation
    /// requests.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set whenever files on disk may have moved: archive, recycle, undo, or an AI window that
    /// reports a change.
    /// </summary>
    private bool changed;

    /// <summary>
    /// The groups from the most recent successful scan; a cancelled or failed scan leaves the
    /// previous list in place.
    /// </summary>
    public IReadOnlyList<CleanupGroup> Groups => result;
    public bool Changed => changed;

    /// <summary>
    /// With autoScan false, nothing is scanned on load, so the caller must call ScanAsync itself.
    /// </summary>
    public FileCleanupWindow(Window? owner, AppServices services, string path, bool autoScan = true)
    {
        this.services = services;
        cleanup = new FileCleanupService(services);
        rootPath = Path.GetFullPath(path);
        Owner = owner;
        Title = "파일 정리";
        Width = 1150;
        Height = 740;
        MinWidth = 850;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = PopupPresentation.TextFont;
        FontSize = 12;
        SetResourceReference(BackgroundProperty, "ExplorerSurface");
        SetResourceReference(ForegroundProperty, "ExplorerText");
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "같거나 유사한 파일 정리", FontSize = 19, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = rootPath, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 7, 0, 12), ToolTip = rootPath });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(actions);
        rescan = Dialogs.Button("다시 찾기", () => ScanAsync());
        actions.Children.Add(rescan);
        actions.Children.Add(recursive);
        var aiButton = Dialogs.Button("AI 자동 정리", () =>
        {
            var window = new AiOrganizationWindow(this, services, rootPath, null, "");
            // ScanAsync returns at once if another action is still running, so this rescan can be
            // skipped.
            window.Closed += async (_, _) => { if (window.Changed) { changed = true; await ScanAsync(); } };
            window.Show();
        });
        aiButton.ToolTip = "AI 분류·폴더명·파일명 규칙으로 정리안을 생성합니다.";
        actions.Children.Add(aiButton);
        header.Children.Add(new TextBlock
        {
            Text = "최신 파일은 원래 위치에 유지하고 선택한 나머지만 _Archive 폴더로 이동합니다. 이름이 유사하거나 판정이 모호하면 유지할 파일을 먼저 확인하세요.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            LineHeight = 20
        });
        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        undo = Dialogs.Button("아카이브 되돌리기", () => UndoAsync());
        undo.IsEnabled = false;
        buttons.Children.Add(undo);
        buttons.Children.Add(Dialogs.Button("닫기", () =>
        {
            // While busy, this only requests cancellation; the window stays open until the action
            // finishes and the user clicks again.
            if (busy) { work?.Cancel(); }
            else { Close(); }
        }));
        archive = Dialogs.Button("선택 파일 아카이브", () => ArchiveAsync(), true);
        buttons.Children.Add(archive);
        delete = Dialogs.Button("선택 파일 삭제…", () => DeleteSelectedAsync());
        delete.ToolTip = "Windows 휴지통으로 이동합니다. 휴지통을 지원하지 않는 위치는 Windows의 별도 확인을 따릅니다.";
        buttons.Children.Add(delete);
        footer.Children.Add(status);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(grid);
        groups.SetResourceReference(BackgroundProperty, "ExplorerBackground");
        grid.Children.Add(groups);
        var right = new DockPanel();
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        var side = new StackPanel();
        DockPanel.SetDock(side, Dock.Top);
        right.Children.Add(side);
        side.Children.Add(reason);
        var keepRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        keepRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        keepRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        side.Children.Add(keepRow);
        keepRow.Children.Add(keeper);
        confirm = Dialogs.Button("이 파일을 최신으로 유지", () =>
        {
            if (groups.SelectedItem is CleanupGroup group && keeper.SelectedItem is CleanupFile selectedKeeper)
            {
                // The combo choice takes effect only here; the grid is then refreshed so its rows
                // are read again from the group's new state.
                group.Keep(selectedKeeper, true);
                reason.Text = group.Reason + "\n사용자가 유지할 파일을 확인했습니다.";
                files.Items.Refresh();
                UpdateStatus();
            }
        });
        Grid.SetColumn(confirm, 1);
        keepRow.Children.Add(confirm);
        var checkTemplate = new FrameworkElementFactory(typeof(CheckBox));
        // TwoWay with the PropertyChanged trigger writes each click to Selected at once, and rows
        // whose CanArchive is false get a disabled checkbox.
        checkTemplate.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(CleanupFile.Selected)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        checkTemplate.SetBinding(IsEnabledProperty, new Binding(nameof(CleanupFile.CanArchive)));
        checkTemplate.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkTemplate.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        files.Columns.Add(new DataGridTemplateColumn { Header = "보관", Width = 45, CellTemplate = new DataTemplate { VisualTree = checkTemplate } });
        Column("상태", nameof(CleanupFile.Status), 145);
        Column("파일 이름", nameof(CleanupFile.Entry) + "." + nameof(FileEntry.Name), 245);
        Column("버전", nameof(CleanupFile.Entry) + "." + nameof(FileEntry.Version) + ".Label", 80);
        Column("수정한 날짜", nameof(CleanupFile.Entry) + "." + nameof(FileEntry.DateText), 150);
        Column("크기", nameof(CleanupFile.Entry) + "." + nameof(FileEntry.SizeText), 85);
        Column("원래 위치", nameof(CleanupFile.Entry) + "." + nameof(FileEntry.Path), 320);
        Column("아카이브 위치", nameof(CleanupFile.Target), 360);
        right.Children.Add(files);
        groups.SelectionChanged += (_, _) => ShowGroup();
        keeper.SelectionChanged += (_, _) =>
        {
            // The handler ignores programmatic changes and picks that match the current keeper; it
            // only shows a hint, and the group keeps its keeper until the confirm button is
            // clicked.
            if (changing || groups.SelectedItem is not CleanupGroup group || keeper.SelectedItem is not CleanupFile selectedKeeper || group.Keeper == selectedKeeper) { return; }
            reason.Text = "최신으로 유지할 파일을 선택했습니다. 확인 버튼을 누르면 나머지를 보관 후보로 지정합니다.";
        };
        // BeginInvoke defers the recount until after the edit is committed, so the count includes
        // the value just entered.
        files.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(UpdateStatus);
        // These window-level routed handlers catch every checkbox in the grid, and also the
        // recursive checkbox, which only causes a harmless recount.
        AddHandler(CheckBox.CheckedEvent, new RoutedEventHandler((_, _) => Dispatcher.BeginInvoke(UpdateStatus)));
        AddHandler(CheckBox.UncheckedEvent, new RoutedEventHandler((_, _) => Dispatcher.BeginInvoke(UpdateStatus)));
        SourceInitialized += (_, _) => ShellInterop.ApplyWindowTheme(this);
        Closing += (_, e) =>
        {
            if (busy)
            {
                work?.Cancel();
                // Closing is refused while work runs, so the user must close again once the
                // cancelled action has ended.
                e.Cancel = true;
                status.Text = "진행 중인 작업을 중단하고 있습니다…";
            }
        };
        Closed += (_, _) => work?.Cancel();
        // Scanning on Loaded ensures the window and its dispatcher exist before status updates
        // arrive.
        if (autoScan) { Loaded += async (_, _) => await ScanAsync(); }
    }

    private void Column(string title, string binding, double width)
    {
        files.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(binding), Width = width, IsReadOnly = true });
    }

    private void Busy(bool value)
    {
        busy = value;
        // Only the input controls are set here; archive, delete and undo depend on the selection
        // and history, so UpdateStatus sets them.
        rescan.IsEnabled = recursive.IsEnabled = groups.IsEnabled = keeper.IsEnabled = confirm.IsEnabled = files.IsEnabled = !value;
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // The count covers every group, not just the one shown: two checked files in one group and
        // one in another give 3, and both buttons read 3.
        var selected = result.Sum(g => g.Items.Count(f => f.Selected));
        archive.IsEnabled = !busy && selected > 0;
        archive.Content = selected > 0 ? $"{selected:N0}개 파일 아카이브" : "선택 파일 아카이브";
        delete.IsEnabled = !busy && selected > 0;
        delete.Content = selected > 0 ? $"{selected:N0}개 파일 삭제…" : "선택 파일 삭제…";
        undo.IsEnabled = !busy && operations.Any(o => !o.Undone);
        // While busy, the status line is left alone so progress and cancellation messages stay
        // visible.
        if (!busy) { status.Text = $"{result.Count:N0}개 묶음 · {selected:N0}개 보관 선택"; }
    }

    private void ShowGroup()
    {
        changing = true;
        try
        {
            // No selected group means the scan found nothing, or nothing has been scanned yet.
            if (groups.SelectedItem is CleanupGroup group)
            {
                files.ItemsSource = group.Items;
                keeper.ItemsSource = group.Items;
                keeper.SelectedItem = group.Keeper;
                reason.Text = group.Reason;
            }
            else
            {
                files.ItemsSource = null;
                keeper.ItemsSource = null;
                reason.Text = "중복·유사한 파일 묶음이 없습니다.";
            }
        }
        finally { changing = false; }
        UpdateStatus();
    }

    public async Task ScanAsync()
    {
        if (busy) { return; }
        work?.Dispose();
        work = new CancellationTokenSource();
        Busy(true);
        status.Text = "파일을 찾고 있습니다…";
        try
        {
            // Progress is posted through the dispatcher, so the status text is always set on the
            // UI thread whichever thread reports the count.
            result = await cleanup.ScanAsync(rootPath, recursive.IsChecked == true, count => Dispatcher.BeginInvoke(new Action(() => status.Text = $"{count:N0}개 파일 확인 중…")), work.Token);
            // Subscribing on every file means that selection changes made in code, not only
            // through the checkboxes, also update the counts and buttons.
            foreach (var file in result.SelectMany(g => g.Items)) { file.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CleanupFile.Selected)) { UpdateStatus(); } }; }
            groups.ItemsSource = result;
            // ShowGroup is called directly, so the right-hand panel is rebuilt even when setting
            // the index raises no SelectionChanged.
            groups.SelectedIndex = result.Count > 0 ? 0 : -1;
            ShowGroup();
        }
        catch (OperationCanceledException) { status.Text = "찾기를 중단했습니다."; }
        catch (Exception ex) { Dialogs.Message(this, ex.Message, "AI탐색기"); }
        finally { Busy(false); }
    }

    public async Task ArchiveAsync()
    {
        if (busy) { return; }
        // The count is taken again here because ArchiveAsync is public and can be called without
        // the button.
        var selected = result.Sum(g => g.Items.Count(f => f.Selected));
        if (selected == 0) { return; }
        if (!Dialogs.Confirm(this, "파일 정리", $"{selected}개 파일을 표시된 아카이브 폴더로 이동할까요?\n최신·보호 파일은 원래 위치에 유지합니다.")) { return; }
        work?.Dispose();
        work = new CancellationTokenSource();
        Busy(true);
        status.Text = "아카이브로 이동 중…";
        try
        {
            // Each finished move is recorded as soon as it is reported, so moves done before a
            // cancel or an error can still be undone.
            await cleanup.ArchiveAsync(result, op => { operations.Add(op); changed = true; }, work.Token);
        }
        catch (OperationCanceledException) { status.Text = "정리를 중단했습니다."; }
        catch (Exception ex) { Dialogs.Message(this, ex.Message, "AI탐색기"); }
        finally
        {
            // Busy must be cleared first, because ScanAsync returns at once while busy is true.
            Busy(false);
            await ScanAsync();
        }
    }

    private async Task DeleteSelectedAsync()
    {
        if (busy) { return; }
        Busy(true);
        status.Text = "삭제 대상 확인 중…";
        try
        {
            // The plan is built off the UI thread; the recycle call then runs with this window's
            // handle, so any Windows prompt is owned by the cleanup window.
            var paths = await Task.Run(() => cleanup.DeletePlan(result));
            // Returning here still runs the finally block, which clears the busy state and
            // rescans.
            if (paths.Count == 0) { return; }
            RecycleOperation.Delete(paths, new WindowInteropHelper(this).Handle, true);
            changed = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Dialogs.Message(this, ex.Message, "AI탐색기"); }
        finally
        {
            Busy(false);
            await ScanAsync();
        }
    }

    private async Task UndoAsync()
    {
        if (busy) { return; }
        work?.Dispose();
        work = new CancellationTokenSource();
        Busy(true);
        status.Text = "이전 위치로 복원 중…";
        try
        {
            // Replaying newest first undoes later moves before earlier ones (operations A then B
            // are undone as B, then A), and entries already marked Undone are skipped on repeated
            // clicks.
            foreach (var operation in operations.Where(o => !o.Undone).Reverse())
            {
                await services.Files.UndoAsync(operation, work.Token);
                // Set after each operation, so a cancel or error partway through still reports the
                // restores that finished.
                changed = true;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Dialogs.Message(this, ex.Message, "AI탐색기"); }
        finally
        {
            Busy(false);
            await ScanAsync();
        }
    }
}
