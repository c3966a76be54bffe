/*
 * Shows a folder listing or search results either as a DataGrid or as a ListBox of icon tiles,
 * switching between them by Options.LargeIcons. Both controls share one ListingRows collection.
 * SetEntries and AppendSearchResults fill it, and ApplyView sorts and filters its default view
 * through FileComparer and sets which columns show. Drag-and-drop, box selection and the
 * slow-click rename all start from left-button presses and are told apart by where the press lands
 * and whether the pointer moves. The updating flag silences selection notifications during changes
 * made in code, and while a rename is open, new listings and view changes are held until
 * FinishRenameAsync ends. Most user actions leave the pane as events such as ContextAction,
 * FilesDropped and RenameCommitRequested for the host to carry out.
 */
namespace AIExplorer.Views;

using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Rectangle = System.Windows.Shapes.Rectangle;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;

/// <summary>
/// Options is null until the host assigns it, and nearly every member reads it, so it must be set
/// before SetEntries, ApplyView or any input reaches the pane.
/// </summary>
public sealed partial class FilePane : UserControl
{
    /// <summary>
    /// True between BeginColumnResize and EndColumnResize. While it is set,
    /// SetSharedNameColumnWidth, RestoreColumnWidths and UpdateResultColumns leave widths alone
    /// so they do not fight the user's drag.
    /// </summary>
    bool columnResizing;
    /// <summary>
    /// Snapshot of every column's width taken when a resize starts. It is put back if the drag is
    /// canceled and dropped once the resize ends.
    /// </summary>
    Dictionary<DataGridColumn, DataGridLength>? beforeResize;
    /// <summary>
    /// Widths the columns held when ConfigureColumns ran. RestoreColumnWidths falls back to
    /// these for columns that have no saved width in the current scope.
    /// </summary>
    readonly Dictionary<DataGridColumn, DataGridLength> defaultWidths = [];
    /// <summary>
    /// Minimum width of the name column when no shared width applies. It is also the name column's
    /// fixed width in search mode.
    /// </summary>
    const double DefaultNameColumnMinimum = 360;
    /// <summary>
    /// Name column width shared with other panes. It comes from the host through
    /// SetSharedNameColumnWidth or from a resize here; null means the default sizing rule applies.
    /// </summary>
    double? sharedNameColumnWidth;
    /// <summary>
    /// ActualWidth of the name column when a resize began. At the end it is compared with the new
    /// width to tell whether the name column itself was dragged.
    /// </summary>
    double nameWidthBeforeResize;
    /// <summary>
    /// Raised with the clamped new width after the user resizes the name column, or with null after
    /// a reset, so the host can pass the width on to other panes.
    /// </summary>
    internal event Action<double?>? NameColumnWidthChanged;

    /// <summary>
    /// Sets each row's cut marker from ClipboardState by path. SetEntries calls this after
    /// swapping rows so new entries show as cut too.
    /// </summary>
    public void RefreshClipboard()
    {
        foreach (var entry in Entries) entry.IsCut211 = ClipboardState.IsCut(entry.Path);
    }
    /// <summary>
    /// The row, cell, header and tile styles read brushes from the application resources when they
    /// are built, so a theme change needs a rebuild. False is passed so the header menu handler is
    /// not added a second time.
    /// </summary>
    public void RefreshTheme()
    {
        ApplyNativeStyles(false);
        ConfigureTileStyle();
    }
    /// <summary>
    /// Builds the grid's row, cell and header styles. When attachMenus is true it also adds the
    /// column chooser menu for the headers, which must happen only once per grid.
    /// </summary>
    void ApplyNativeStyles(bool attachMenus = true)
    {
        var row = new Style(typeof(DataGridRow));
        row.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        row.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
        row.Setters.Add(new Setter(ForegroundProperty, Application.Current.Resources["ExplorerText"]));
        var rowHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        rowHover.Setters.Add(new Setter(BackgroundProperty, Application.Current.Resources["ExplorerHover"]));
        row.Triggers.Add(rowHover);
        var rowSelected = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
        rowSelected.Setters.Add(new Setter(BackgroundProperty, Application.Current.Resources["ExplorerSelection"]));
        rowSelected.Setters.Add(new Setter(ForegroundProperty, Application.Current.Resources["ExplorerText"]));
        row.Triggers.Add(rowSelected);
        GridView.RowStyle = row;
        var cell = new Style(typeof(DataGridCell));
        cell.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        cell.Setters.Add(new Setter(FocusVisualStyleProperty, null));
        cell.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
        cell.Setters.Add(new Setter(ForegroundProperty, Application.Current.Resources["ExplorerText"]));
        // A selected cell stays transparent so the row's selection background shows as one band
        // across the row instead of a box around each cell.
        var cellSelected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        cellSelected.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
        cellSelected.Setters.Add(new Setter(ForegroundProperty, Application.Current.Resources["ExplorerText"]));
        cell.Triggers.Add(cellSelected);
        GridView.CellStyle = cell;
        var header = new Style(typeof(DataGridColumnHeader));
        header.Setters.Add(new Setter(PaddingProperty, new Thickness(7)));
        header.Setters.Add(new Setter(BackgroundProperty, Application.Current.Resources["ExplorerSurface"]));
        header.Setters.Add(new Setter(BorderBrushProperty, Application.Current.Resources["ExplorerBorder"]));
        header.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        header.Setters.Add(new Setter(FontWeightProperty, FontWeights.Normal));
        header.Setters.Add(new Setter(ForegroundProperty, Application.Current.Resources["ExplorerMuted"]));
        header.Setters.Add(new Setter(ClipToBoundsProperty, true));
        // The header tooltip binds to the header's own Content, so a clipped header title can
        // still be read in full.
        header.Setters.Add(new Setter(ToolTipProperty, new Binding("Content") { RelativeSource = RelativeSource.Self }));
        GridView.ColumnHeaderStyle = header;
        if (attachMenus)
        {
            // Registered with handledEventsToo set to true, so it runs even if something else
            // marked the event handled. It acts only on column headers and leaves the body menu to
            // OnContext, which returns early for headers.
            GridView.AddHandler(ContextMenuOpeningEvent, new ContextMenuEventHandler((_, e) =>
            {
                if (FindParent<DataGridColumnHeader>(e.OriginalSource as DependencyObject) == null) return;
                var menu = PopupPresentation.CreateMenu();
                foreach (var column in GridView.Columns)
                {
                    // One checkable item per column. The first column is the name column and is
                    // disabled, so it can never be hidden.
                    var item = new MenuItem
                    {
                        Header = column.Header,
                        IsCheckable = true,
                        IsChecked = column.Visibility == Visibility.Visible,
                        IsEnabled = column != GridView.Columns[0]
                    };
                    item.Click += (_, _) =>
                    {
                        // Options.Columns is keyed by header text, and a null header maps to the
                        // empty key. ApplyView reapplies visibility, and ViewChanged lets the host
                        // keep the choice.
                        Options.Columns[column.Header?.ToString() ?? ""] = item.IsChecked == true;
                        ApplyView();
                        ViewChanged?.Invoke(this);
                    };
                    menu.Items.Add(item);
                }
                AddWidthReset(menu);
                menu.PlacementTarget = GridView;
                menu.IsOpen = true;
                // Marked handled so the grid does not also open its own context menu.
                e.Handled = true;
            }), true);
        }
    }

    /// <summary>
    /// Stores the shared width and applies it at once, unless a drag is running. In that case
    /// EndColumnResize applies it through RestoreNameColumnWidth when the drag ends.
    /// </summary>
    internal void SetSharedNameColumnWidth(double? width)
    {
        sharedNameColumnWidth = width;
        if (!columnResizing) RestoreNameColumnWidth();
    }
    /// <summary>
    /// Makes every column resizable with no upper limit and records the default widths. A press on
    /// a header gripper starts the resize, and a DragCompleted seen with handledEventsToo ends it,
    /// canceled or not.
    /// </summary>
    void ConfigureColumns()
    {
        GridView.CanUserResizeColumns = true;
        GridView.MaxColumnWidth = double.PositiveInfinity;
        GridView.MinColumnWidth = 24;
        ScrollViewer.SetHorizontalScrollBarVisibility(GridView, ScrollBarVisibility.Auto);
        foreach (var column in GridView.Columns)
        {
            column.CanUserResize = true;
            column.MaxWidth = double.PositiveInfinity;
            // The defaults are whatever widths the columns hold when this runs, so saved widths
            // applied earlier would become the defaults.
            defaultWidths[column] = column.Width;
        }
        GridView.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // A Thumb alone is not enough, because scroll bars contain thumbs too. Requiring a
            // header above it limits this to column grippers.
            if (FindParent<System.Windows.Controls.Primitives.Thumb>(e.OriginalSource as DependencyObject) != null
                && FindParent<System.Windows.Controls.Primitives.DataGridColumnHeader>(e.OriginalSource as DependencyObject) != null)
                BeginColumnResize();
        };
        GridView.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
            new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, e) =>
            {
                if (columnResizing) EndColumnResize(e.Canceled);
            }),
            true);
    }
    /// <summary>
    /// A second call while a resize is running does nothing. Star-sized visible columns are fixed
    /// at their current pixel width so that dragging one gripper does not spread star space across
    /// the other columns. The name column's minimum drops to 80 so it can shrink below its 360
    /// default.
    /// </summary>
    internal void BeginColumnResize()
    {
        if (columnResizing) return;
        columnResizing = true;
        // A header drag makes this pane the active one.
        Activated?.Invoke(this);
        beforeResize = GridView.Columns.ToDictionary(c => c, c => c.Width);
        var name = GridView.Columns[0];
        nameWidthBeforeResize = name.ActualWidth;
        // Columns with zero or non-finite ActualWidth, such as ones not yet measured, keep their
        // star width.
        foreach (var column in GridView.Columns.Where(c => c.Visibility == Visibility.Visible && c.Width.IsStar))
            if (double.IsFinite(column.ActualWidth) && column.ActualWidth > 0)
                column.Width = new(column.ActualWidth);
        name.MinWidth = 80;
    }
    /// <summary>
    /// On cancel the snapshot is put back. Otherwise a name column change of more than half a pixel
    /// is clamped to 80–100000 and shared, and the other visible columns are saved under scope plus
    /// SortMemberPath. Example: the name column dragged from 400 to 250.3 shares 250.3, and a
    /// visible Size column at 90 in a folder is saved as "folder:Size" = 90.
    /// </summary>
    internal void EndColumnResize(bool canceled)
    {
        if (!columnResizing) return;
        columnResizing = false;
        if (canceled)
        {
            if (beforeResize is not null)
                foreach (var (column, width) in beforeResize) column.Width = width;
        }
        else
        {
            var name = GridView.Columns[0];
            if (double.IsFinite(name.ActualWidth) && Math.Abs(name.ActualWidth - nameWidthBeforeResize) > 0.5)
            {
                sharedNameColumnWidth = Math.Clamp(name.ActualWidth, 80, 100000);
                NameColumnWidthChanged?.Invoke(sharedNameColumnWidth);
            }
            Options.ColumnWidths211 ??= [];
            // Skip(1) leaves out the name column, which is kept through the shared width and not
            // through per-scope saved widths. Columns narrower than their MinWidth are not saved.
            foreach (var column in GridView.Columns.Skip(1).Where(c => c.Visibility == Visibility.Visible
                && double.IsFinite(c.ActualWidth) && c.ActualWidth >= c.MinWidth))
                Options.ColumnWidths211[WidthScope + column.SortMemberPath] = column.ActualWidth;
            ViewChanged?.Invoke(this);
        }
        // Runs after both branches so the name column ends with the shared width or the default
        // rule, replacing the fixed pixel width that BeginColumnResize gave it.
        RestoreNameColumnWidth();
        beforeResize = null;
    }
    /// <summary>
    /// Search results and folder listings show different column sets, so their saved widths are
    /// kept under separate key prefixes.
    /// </summary>
    string WidthScope => Mode == "search" ? "search:" : "folder:";
    /// <summary>
    /// A shared width counts only if it is finite and at least 80; it is then capped at 100000 and
    /// the column's minimum is 80. Otherwise the minimum is 360, search mode uses a fixed 360, and
    /// folder mode uses one star to fill the remaining space. Example: a shared width of 50 is
    /// ignored, so a folder view gets a star-sized name column.
    /// </summary>
    void RestoreNameColumnWidth()
    {
        var column = GridView.Columns[0];
        var shared = sharedNameColumnWidth is { } width && double.IsFinite(width) && width >= 80;
        column.MinWidth = shared ? 80 : DefaultNameColumnMinimum;
        column.Width = shared
            ? new(Math.Min(sharedNameColumnWidth!.Value, 100000))
            : Mode == "search" ? new(DefaultNameColumnMinimum) : new(1, DataGridLengthUnitType.Star);
    }
    /// <summary>
    /// Does nothing during a drag. A saved width that is finite and not negative is clamped to the
    /// column's MinWidth..100000. Otherwise the column goes back to its default, except Snippet,
    /// which keeps the width UpdateResultColumns just gave it.
    /// </summary>
    void RestoreColumnWidths()
    {
        if (columnResizing) return;
        RestoreNameColumnWidth();
        Options.ColumnWidths211 ??= [];
        foreach (var column in GridView.Columns.Skip(1).Where(c => c.Visibility == Visibility.Visible))
        {
            if (Options.ColumnWidths211.TryGetValue(WidthScope + column.SortMemberPath, out var saved)
                && double.IsFinite(saved) && saved >= 0)
                column.Width = new(Math.Clamp(saved, column.MinWidth, 100000));
            else if (column.SortMemberPath != "Snippet") column.Width = defaultWidths[column];
        }
    }
    /// <summary>
    /// Ends a running drag as canceled first, so the snapshot is restored and the flag is cleared.
    /// It then removes only the current scope's saved widths, clears the shared name width for
    /// every pane through the event, and lets UpdateResultColumns reapply the defaults.
    /// </summary>
    public void ResetColumnWidths()
    {
        if (columnResizing) EndColumnResize(true);
        Options.ColumnWidths211 ??= [];
        // The keys are copied with ToArray because a Dictionary cannot be changed while it is
        // being enumerated.
        foreach (var key in Options.ColumnWidths211.Keys.Where(k => k.StartsWith(WidthScope, StringComparison.Ordinal)).ToArray())
            Options.ColumnWidths211.Remove(key);
        sharedNameColumnWidth = null;
        NameColumnWidthChanged?.Invoke(null);
        UpdateResultColumns();
        ViewChanged?.Invoke(this);
    }
    /// <summary>
    /// Adds a separator and the width reset item to the header column menu.
    /// </summary>
    void AddWidthReset(ContextMenu menu)
    {
        menu.Items.Add(new Separator());
        var reset = new MenuItem
        {
            Header = "열 너비 초기화",
            ToolTip = "공통 이름 열과 현재 위치의 다른 열을 기본 너비로 되돌립니다."
        };
        PopupPresentation.Decorate(reset, "columns-reset");
        reset.Click += (_, _) => ResetColumnWidths();
        menu.Items.Add(reset);
    }

    /// <summary>
    /// Carries the file path and the chosen app id. An empty id means the user asked to pick
    /// another app.
    /// </summary>
    public event Action<FilePane, string, string>? AssociatedAppRequested;
    /// <summary>
    /// When set, it replaces the AppAssociations lookup that fills the open-with submenu.
    /// </summary>
    internal Func<string, Task<IReadOnlyList<AssociatedApp>>>? RecommendedAppsOverride { get; set; }
    /// <summary>
    /// Holds a counter per menu in a ConditionalWeakTable, so the counter lives only as long as its
    /// menu does.
    /// </summary>
    sealed class AppMenuGeneration { public int Generation; }
    readonly ConditionalWeakTable<ItemsControl, AppMenuGeneration> menuGenerations = new();
    /// <summary>
    /// Shows a disabled loading item, awaits the app list, then replaces it with up to 12 apps and
    /// a final "other app" item. Each call raises the menu's generation. After the await, results
    /// are dropped if current() is false or a newer call started. Example: two quick opens get
    /// revisions 1 and 2, and if call 1 finishes last, its list is discarded.
    /// </summary>
    public async Task PopulateApps(ItemsControl menu, string path, Func<bool> current)
    {
        var generation = menuGenerations.GetValue(menu, _ => new());
        var revision = ++generation.Generation;
        menu.Items.Clear();
        menu.Items.Add(new MenuItem { Header = "추천 앱 불러오는 중…", IsEnabled = false });
        IReadOnlyList<AssociatedApp> apps;
        // Any failure in the lookup gives an empty list, so the menu still offers the "other app"
        // item.
        try { apps = RecommendedAppsOverride is null ? await AppAssociations.ListRecommendedAsync(path) : await RecommendedAppsOverride(path); }
        catch { apps = []; }
        if (!current() || revision != generation.Generation) return;
        menu.Items.Clear();
        // At most 12 recommended apps are listed.
        foreach (var app in apps.Take(12))
        {
            var item = new MenuItem { Header = app.Name, ToolTip = "이 앱으로 한 번 열기" };
            PopupPresentation.Decorate(item, "openwith");
            item.Click += (_, e) => { e.Handled = true; AssociatedAppRequested?.Invoke(this, path, app.Id); };
            menu.Items.Add(item);
        }
        // The separator is added only when there are apps above it.
        if (apps.Count > 0) menu.Items.Add(new Separator());
        var other = new MenuItem { Header = "다른 앱 선택…" };
        PopupPresentation.Decorate(other, "openwith");
        other.Click += (_, e) => { e.Handled = true; AssociatedAppRequested?.Invoke(this, path, ""); };
        menu.Items.Add(other);
    }

    /// <summary>
    /// Each action item closes the menu and raises ContextAction with its action key, which also
    /// picks the item's icon through Decorate. Items are enabled by selection count, item kind and
    /// whether the pane shows a plain folder.
    /// </summary>
    public ContextMenu BuildContextMenu()
    {
        var menu = PopupPresentation.CreateMenu();
        var selected = Selected.ToArray();
        var any = selected.Length > 0;
        var one = selected.Length == 1;
        // True only for a rooted Location with an empty Mode. Paste, new folder and file tidying
        // are therefore off in search and task modes.
        var folder = Path.IsPathRooted(Location) && Mode.Length == 0;
        void item(string label, string action, bool enabled = true)
        {
            var result = new MenuItem { Header = label, IsEnabled = enabled };
            PopupPresentation.Decorate(result, action);
            result.Click += (_, e) => { e.Handled = true; menu.IsOpen = false; ContextAction?.Invoke(this, action); };
            menu.Items.Add(result);
        }
        // Skipped when the menu is still empty, so the menu never starts with a separator.
        void separator() { if (menu.Items.Count > 0) menu.Items.Add(new Separator()); }
        item("열기", "open", any);
        item("새 탭에서 열기", "tab", one && selected[0].IsDirectory);
        item("새 창에서 열기", "window", one && selected[0].IsDirectory);
        item("원본 앱으로 열기", "original", one);
        item("Windows 탐색기로 열기", "windows-explorer", one && Path.IsPathFullyQualified(selected[0].Path));
        // The disabled placeholder child makes WPF draw this item as a submenu. The real entries
        // are loaded each time the submenu opens.
        var openWith = new MenuItem { Header = "연결 프로그램", IsEnabled = one && !selected[0].IsDirectory };
        PopupPresentation.Decorate(openWith, "openwith");
        openWith.Items.Add(new MenuItem { Header = "추천 앱", IsEnabled = false });
        if (openWith.IsEnabled)
        {
            var path = selected[0].Path;
            // The path is captured now. IsSubmenuOpen serves as the current() check, so a lookup
            // that finishes after the submenu closes is dropped.
            openWith.SubmenuOpened += async (_, _) => await PopulateApps(
                openWith, path, () => openWith.IsSubmenuOpen);
        }
        menu.Items.Add(openWith);
        item("공유…", "share", any);
        item("속성", "properties", any);
        separator();
        item("잘라내기", "cut", any);
        item("복사", "copy", any);
        item("붙여넣기", "paste", folder);
        item("이름 바꾸기", "rename", one);
        item("삭제", "delete", any);
        item("새 폴더", "newfolder", folder);
        separator();
        item("압축하기", "compress", any);
        // Extract is enabled only when every selected item is a file whose path ArchiveListing
        // supports.
        item("압축 풀기", "extract", any && selected.All(f => !f.IsDirectory && ArchiveListing.IsSupportedPath(f.Path)));
        item("인덱싱 추가/설정", "indexfolder", one && selected[0].IsDirectory);
        item("즐겨찾기 추가/해제", "favorite", any);
        item("태그 지정", "tags", any);
        item("파일 정리", "archive", folder);
        separator();
        // Shown only outside a plain folder view, such as for search results gathered from many
        // folders.
        if (!folder) item("파일 위치 열기", "reveal", one);
        item("경로 복사", "copypath", any);
        item("rHWP로 열기", "rhwp", one && (selected[0].Extension == ".hwp" || selected[0].Extension == ".hwpx"));
        // The shell menu needs every selected item to share one parent folder, compared without
        // regard to case. Example: C:\a\x.txt and c:\A\y.txt count as one folder.
        var sameTarget = any && selected.Select(f => Path.GetDirectoryName(f.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;
        item("Windows 확장 메뉴…", "windowsmenu", sameTarget);
        return menu;
    }
    /// <summary>
    /// The shortest gap allowed between two plain clicks on the same selected name for a slow-click
    /// rename. It is also the timer's delay before the edit opens.
    /// </summary>
    public const int RenameClickDelayMilliseconds = 1200;
    /// <summary>
    /// ObservableCollection that can replace all its contents with a single notification.
    /// </summary>
    sealed class ListingRows : ObservableCollection<FileEntry>
    {
        /// <summary>
        /// The input is read into an array first, so a source that enumerates this collection still
        /// sees the old rows. CheckReentrancy throws if a CollectionChanged handler calls this. The
        /// Count, Item[] and Reset notifications match what the base class sends, but once for the
        /// whole swap and not once per row.
        /// </summary>
        internal void ReplaceWith(IEnumerable<FileEntry> rows)
        {
            CheckReentrancy();
            var values = rows.ToArray();
            Items.Clear();
            foreach (var row in values) Items.Add(row);
            OnPropertyChanged(new("Count"));
            OnPropertyChanged(new("Item[]"));
            OnCollectionChanged(new(NotifyCollectionChangedAction.Reset));
        }
    }
    /// <summary>
    /// Sort order for the view. Folders always come before files in either direction, then, if
    /// latest is on, entries with IsLatest come next. Only the key comparison is reversed when
    /// sorting descending.
    /// </summary>
    sealed class FileComparer : IComparer
    {
        readonly string key;
        readonly bool descending;
        readonly bool latest;
        /// <summary>
        /// StrCmpLogicalW compares strings as Windows Explorer does, treating runs of digits as
        /// numbers, so "file2" sorts before "file10".
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", CharSet = CharSet.Unicode)]
        static extern int StrCmpLogicalW(string x, string y);
        public FileComparer(string key, bool desc, bool latest)
        {
            this.key = key;
            descending = desc;
            this.latest = latest;
        }
        public int Compare(object? x, object? y)
        {
            // Objects that are not FileEntry compare as equal.
            if (x is not FileEntry a || y is not FileEntry b) return 0;
            // b is compared with a so that true sorts first. Example: a folder against a file
            // gives -1, so the folder comes first.
            var folders = b.IsDirectory.CompareTo(a.IsDirectory);
            if (folders != 0) return folders;
            // Also compared b against a, so IsLatest entries come first, and this step is never
            // reversed by descending.
            if (latest && a.IsLatest != b.IsLatest) return b.IsLatest.CompareTo(a.IsLatest);
            var result = key switch
            {
                "Size" => a.Size.CompareTo(b.Size),
                "ModifiedUtc" => a.ModifiedUtc.CompareTo(b.ModifiedUtc),
                "TypeText" => StrCmpLogicalW(a.TypeText, b.TypeText),
                "TagsText" => StrCmpLogicalW(a.TagsText, b.TagsText),
                "VersionText" => StrCmpLogicalW(a.VersionText, b.VersionText),
                _ => StrCmpLogicalW(a.Name, b.Name)
            };
            // Any unknown key, including "Name", falls back to comparing names. Negating the
            // result reverses only the key order.
            return descending ? -result : result;
        }
    }
    /// <summary>
    /// The one store shared by the grid and the icon list through the default collection view.
    /// </summary>
    readonly ListingRows entries = [];
    public string Location { get; set; } = "";
    /// <summary>
    /// Exposed as the base type; the bulk ReplaceWith is used only inside the pane.
    /// </summary>
    public ObservableCollection<FileEntry> Entries => entries;
    public DataGrid GridView { get; }
    public ListBox IconView { get; }
    /// <summary>
    /// Assigned by the host; see the note on the class.
    /// </summary>
    public FolderViewOptions Options { get; set; } = null!;
    string mode = "";
    public string Mode
    {
        get => mode;
        set { mode = value; UpdateResultColumns(); UpdateTasksVisibility(); }
    }
    public bool LatestFirst { get; set; }
    /// <summary>
    /// Set by the host for each navigation. Box selection compares it to notice when a navigation
    /// happened during a drag.
    /// </summary>
    public long NavigationId;
    readonly DockPanel root;
    readonly Border heading;
    /// <summary>
    /// True while the pane changes the selection itself. SelectionChanged and the focus handlers
    /// then raise no Activated or SelectionUpdated.
    /// </summary>
    bool updating;
    /// <summary>
    /// Drag state: dragStart is where the press landed and dragReady means it landed on an item.
    /// dragPaths holds the selection snapshot taken on a multi-selection press, pendingSingle is
    /// the item to collapse to on release, and didDrag records that a drag really started.
    /// </summary>
    Point dragStart;
    bool dragReady;
    string[]? dragPaths;
    FileEntry? pendingSingle;
    bool didDrag;
    DragVisual? dragVisual;
    /// <summary>
    /// Maps path to row for streamed search results, so a path that arrives again updates its hit
    /// and is not added twice.
    /// </summary>
    readonly Dictionary<string, FileEntry> searchRows = [];
    readonly Canvas selectionCanvas;
    readonly Rectangle selectionBox;
    /// <summary>
    /// Ticks during box selection, to scroll near the edges and to redraw the box while the mouse
    /// holds still.
    /// </summary>
    readonly DispatcherTimer selectionTimer;
    bool region211, regionMoved;
    Point regionAnchor;
    HashSet<FileEntry> regionBefore = [];
    ModifierKeys regionModifiers;
    /// <summary>
    /// Navigation id and location when the box selection began. A change in either ends the
    /// selection.
    /// </summary>
    long regionNavigation;
    string regionLocation = "";
    /// <summary>
    /// Grid that holds the list views, the selection canvas and the task panel on top of each
    /// other.
    /// </summary>
    readonly Grid surface211;

    public event Action<FilePane>? ClosePaneRequested;
    public event Action<FilePane, string>? PathRequested;
    public event Action<FilePane>? Activated;
    public event Action<FilePane>? SelectionUpdated;
    public event Action<FilePane>? ChooseFolder;
    public event Action<FilePane>? ViewChanged;
    public event Action<FilePane, FileEntry>? OpenRequested;
    public event Action<FilePane, FileEntry, string>? RenameRequested;
    /// <summary>
    /// When any handler is attached it replaces RenameRequested, and the handlers are awaited one
    /// after another.
    /// </summary>
    public event Func<FilePane, FileEntry, string, Task>? RenameCommitRequested;
    public event Action<FilePane, string>? ContextAction;
    /// <summary>
    /// Carries the dropped paths, the target folder and true for a move or false for a copy.
    /// </summary>
    public event Action<FilePane, string[], string, bool>? FilesDropped;

    public PanelAddressBar AddressBar { get; }

    /// <summary>
    /// Adds a read-only text column. The single-line converter, NoWrap, an 18-pixel MaxHeight and
    /// the ellipsis keep every row one line high. The tooltip goes through
    /// DetailTooltipConverter with the header as parameter, and the Snippet column's tooltip
    /// binds MatchedBodyTooltip211 instead of its shown text.
    /// </summary>
    void AddColumn(string name, string binding, string sort, double width)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
        style.Setters.Add(new Setter(MaxHeightProperty, 18.0));
        style.Setters.Add(new Setter(ToolTipProperty, new Binding(
            binding == "Snippet" ? nameof(FileEntry.MatchedBodyTooltip211) : binding) {
            Converter = DetailTooltipConverter.Instance,
            ConverterParameter = name
        }));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(2, 0, 2, 0)));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        GridView.Columns.Add(new DataGridTextColumn {
            Header = name,
            Binding = new Binding(binding) { Converter = SingleLineConverter.Instance },
            SortMemberPath = sort,
            Width = width,
            MinWidth = 24,
            MaxWidth = double.PositiveInfinity,
            IsReadOnly = true,
            ElementStyle = style
        });
    }

    /// <summary>
    /// Reads the selection of whichever control is in use and returns a new list each call, so
    /// callers may keep it while the selection changes.
    /// </summary>
    public IReadOnlyList<FileEntry> Selected => (Options.LargeIcons ? IconView.SelectedItems : GridView.SelectedItems)
        .Cast<FileEntry>().ToList();
    void SelectionChanged()
    {
        if (updating) return;
        Activated?.Invoke(this);
        SelectionUpdated?.Invoke(this);
    }
    /// <summary>
    /// While a rename is open, DeferEntriesForRename may hold the rows until the edit ends.
    /// Otherwise a pending slow click is dropped, both selections are cleared, the rows are swapped
    /// and the view is reapplied. With preserve, entries whose paths were selected are selected
    /// again, compared without case. Example: a selected A.txt reappearing as a.TXT stays selected.
    /// </summary>
    public void SetEntries(IEnumerable<FileEntry> items, bool preserve = false)
    {
        if (DeferEntriesForRename(items, preserve)) return;
        ClearPendingRename();
        // A background refresh keeps the current selection.
        var selected = preserve ? Selected.Select(file => file.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase) : [];
        // The earlier updating value is restored and not simply false, so a call nested inside
        // another silent update keeps the outer suppression.
        var wasUpdating = updating;
        updating = true;
        try
        {
            // Both selections are cleared before the swap, so neither control keeps entries that
            // left the collection.
            GridView.SelectedItems.Clear();
            IconView.SelectedItems.Clear();
            entries.ReplaceWith(items);
            ApplyView();
            if (preserve)
            {
                foreach (var entry in Entries.Where(item => selected.Contains(item.Path)))
                {
                    GridView.SelectedItems.Add(entry);
                    IconView.SelectedItems.Add(entry);
                }
            }
        }
        finally { updating = wasUpdating; }
        // New rows get their cut marker, and the address bar shows the current Location.
        RefreshClipboard();
        AddressBar.Location = Location;
    }
    /// <summary>
    /// Selects the first entry whose path matches without regard to case; a missing path does
    /// nothing. For the call, updating is set to silent and then restored. Only the grid is
    /// scrolled to the match.
    /// </summary>
    public void Select(string path, bool silent = false)
    {
        var match = Entries.FirstOrDefault(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (match is null) return;
        var selector = Options.LargeIcons ? (Selector)IconView : GridView;
        var wasUpdating = updating;
        updating = silent;
        try
        {
            selector.SelectedItem = match;
            if (!Options.LargeIcons) GridView.ScrollIntoView(match);
        }
        finally { updating = wasUpdating; }
    }
    public void ShowSplitHeader(bool visible) => heading.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Shows the control chosen by LargeIcons, sets sort and filter, then column visibility and
    /// sort arrows, then the result columns and the task panel. While a rename edit is open, it
    /// only sets renameViewPending, which ApplyDeferredRenameView later replays.
    /// </summary>
    public void ApplyView()
    {
        var view = (ListCollectionView)CollectionViewSource.GetDefaultView(Entries);
        // Never reorder or filter rows while a rename edit is open.
        if (IsRenameEditing || view.IsEditingItem || view.IsAddingNew)
        {
            renameViewPending = true;
            return;
        }
        GridView.Visibility = Options.LargeIcons ? Visibility.Collapsed : Visibility.Visible;
        IconView.Visibility = Options.LargeIcons ? Visibility.Visible : Visibility.Collapsed;
        // DeferRefresh groups the sort and filter changes so the view re-sorts only once, when the
        // block ends.
        using (view.DeferRefresh())
        {
            view.CustomSort = new FileComparer(Options.Sort, Options.Descending, LatestFirst);
            // Entries marked IsOld are hidden unless ShowOld is on. Items that are not FileEntry
            // always pass.
            view.Filter = item => Options.ShowOld || item is not FileEntry file || !file.IsOld;
        }
        foreach (var column in GridView.Columns)
        {
            // Columns whose header is not in Options.Columns keep their current visibility.
            if (Options.Columns.TryGetValue(column.Header?.ToString() ?? "", out var visible))
                column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The sort arrow shows only on the column whose SortMemberPath equals Options.Sort.
            column.SortDirection = column.SortMemberPath == Options.Sort
                ? Options.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending : null;
        }
        UpdateResultColumns();
        UpdateTasksVisibility();
    }

    /// <summary>
    /// Expects at least nine columns: 0 is the name, 1 to 5 are folder columns and 6 to 8 are
    /// search details. It returns early until they exist, which also covers the Mode setter running
    /// before GridView is assigned. Search mode hides 1 to 5 and shows 6 to 8. Folder mode shows 1
    /// to 5 unless Options.Columns marks one false, and hides 6 to 8.
    /// </summary>
    void UpdateResultColumns()
    {
        if (GridView is null || GridView.Columns.Count < 9) return;
        var result = mode == "search";
        for (var i = 1; i <= 5; i++)
            GridView.Columns[i].Visibility = result ? Visibility.Collapsed
                : Options.Columns.TryGetValue(GridView.Columns[i].Header?.ToString() ?? "", out var visible) && !visible
                    ? Visibility.Collapsed : Visibility.Visible;
        for (var i = 6; i < 9; i++) GridView.Columns[i].Visibility = result ? Visibility.Visible : Visibility.Collapsed;
        if (!columnResizing)
        {
            // Column 7 fills the remaining space in search mode and gets 320 otherwise.
            // RestoreColumnWidths may then replace these with saved widths for visible columns.
            GridView.Columns[7].Width = result ? new(1, DataGridLengthUnitType.Star) : new DataGridLength(320);
            GridView.Columns[7].MinWidth = 24;
            GridView.Columns[6].Width = 85;
            GridView.Columns[8].Width = 100;
            RestoreColumnWidths();
        }
        // Rows have a fixed height of 30. ContentPoint and SelectContentRegion rely on equal
        // row heights to turn pixels into row indexes.
        GridView.RowHeight = 30;
    }

    /// <summary>
    /// Opens the item menu for the body. Header clicks return early because the header handler owns
    /// them.
    /// </summary>
    void OnContext(object sender, ContextMenuEventArgs e)
    {
        if (FindParent<DataGridColumnHeader>(e.OriginalSource as DependencyObject) != null) return;
        var menu = BuildContextMenu();
        menu.PlacementTarget = this;
        menu.IsOpen = true;
        e.Handled = true;
    }
    /// <summary>
    /// Walks up from p, p itself included. Content elements go up through Parent, 2D and 3D visuals
    /// through VisualTreeHelper, and anything else through the logical tree. This is needed because
    /// OriginalSource can be a text element such as a Run, which VisualTreeHelper does not accept.
    /// </summary>
    static T? FindParent<T>(DependencyObject? p) where T : DependencyObject
    {
        while (p != null) { if (p is T d) return d; p = p is FrameworkContentElement fc ? fc.Parent : (p is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(p) : LogicalTreeHelper.GetParent(p)); }
        return null;
    }

    /// <summary>
    /// Depth-first search of the visual tree, p itself included, that returns the first match
    /// found.
    /// </summary>
    static T? FindChild<T>(DependencyObject p) where T : DependencyObject
    {
        if (p is T match) return match;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(p); i++)
            if (FindChild<T>(VisualTreeHelper.GetChild(p, i)) is T child) return child;
        return null;
    }
    /// <summary>
    /// Finds the entry under an element, trying a grid row first and then an icon tile. It returns
    /// null over empty space or headers.
    /// </summary>
    FileEntry? At(DependencyObject? source)
        => FindParent<DataGridRow>(source)?.Item as FileEntry ?? FindParent<ListBoxItem>(source)?.DataContext as FileEntry;

    /// <summary>
    /// Uses the snapshot taken on a multi-selection press if there is one, otherwise the current
    /// selection.
    /// </summary>
    public DataObject CreateDragData()
        => new(DataFormats.FileDrop, dragPaths ?? Selected.Select(f => f.Path).ToArray());

    /// <summary>
    /// A press records its position, and a move past the system drag distance starts DoDragDrop. A
    /// release with no drag collapses a multi-selection to the clicked item. Drag-over and drop
    /// pick the target and choose between move and copy.
    /// </summary>
    void ConfigureDragDrop()
    {
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            dragStart = e.GetPosition(this);
            var source = At(e.OriginalSource as DependencyObject);
            dragReady = source != null;
            didDrag = false;
            pendingSingle = null;
            dragPaths = null;
            // A plain press on an item already in a multi-selection would make the control
            // collapse the selection at once. Marking it handled keeps the whole selection for
            // dragging, and the collapse waits until release.
            if (source != null && Keyboard.Modifiers == ModifierKeys.None && Selected.Count > 1
                && Selected.Contains(source))
            {
                dragPaths = Selected.Select(file => file.Path).ToArray();
                pendingSingle = source;
                e.Handled = true;
                Activated?.Invoke(this);
            }
        };

        PreviewMouseLeftButtonUp += (_, _) =>
        {
            // A press+release without movement is a plain selection click; only then does release collapse.
            dragReady = false;
            if (!didDrag && pendingSingle != null)
            {
                // The collapse runs silently and then raises SelectionChanged once.
                updating = true;
                try {
                    if (Options.LargeIcons) { IconView.SelectedItems.Clear(); IconView.SelectedItems.Add(pendingSingle); }
                    else { GridView.SelectedItems.Clear(); GridView.SelectedItems.Add(pendingSingle); }
                }
                finally { updating = false; }
                SelectionChanged();
            }
            pendingSingle = null;
            dragPaths = null;
        };

        PreviewMouseMove += (_, e) =>
        {
            if (!dragReady || e.LeftButton != MouseButtonState.Pressed) return;
            var point = e.GetPosition(this);
            // No drag starts until the pointer passes the system minimum on at least one axis.
            if (Math.Abs(point.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(point.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var data = CreateDragData();
            // An empty selection gives no paths, so nothing is dragged.
            if (data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
            // didDrag stops the release handler from collapsing the selection after the drop.
            dragReady = false; didDrag = true; pendingSingle = null;
            try
            {
                dragVisual = new DragVisual(Selected.FirstOrDefault(), paths.Length);
                dragVisual.Show();
                dragVisual.Follow(DragDropEffects.None);
                // DoDragDrop blocks until the drop ends. The finally block closes the drag visual
                // and clears the border even if the drop throws.
                DragDrop.DoDragDrop(this, data, DragDropEffects.Move | DragDropEffects.Copy);
            }
            finally { dragVisual?.Close(); dragVisual = null; dragPaths = null; ClearValue(Control.BorderBrushProperty); }
        };
        // Moves the drag visual and shows the current effect while the drag is under way.
        GiveFeedback += (_, e) =>
        {
            dragVisual?.Follow(e.Effects);
            e.UseDefaultCursors = true;
        };

        DragOver += OnDragOver;
        // Removes the highlight border that OnDragOver set.
        DragLeave += (_, _) => BorderThickness = new(0);
        // A drop on a folder row targets that folder, otherwise Location, and the target must
        // exist. Ctrl forces a move. Without Shift, a move is also chosen when every path is on
        // the same root as the target, and otherwise it is a copy. Example: D:\x.txt dropped on
        // C:\dest with no keys is a copy; with Ctrl it is a move.
        Drop += (_, e) =>
        {
            BorderThickness = new(0);
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
                return;
            var destinationEntry = At(e.OriginalSource as DependencyObject);
            var target = destinationEntry?.IsDirectory == true ? destinationEntry.Path : Location;
            if (!Directory.Exists(target)) return;
            var move = e.KeyStates.HasFlag(DragDropKeyStates.ControlKey)
                || (!e.KeyStates.HasFlag(DragDropKeyStates.ShiftKey)
                    && paths.All(path => string.Equals(Path.GetPathRoot(path), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase)));
            // A move into the items' own folder is a no-op.
            if (move && paths.All(path => string.Equals(Path.GetDirectoryName(path), target, StringComparison.OrdinalIgnoreCase))) return;
            // Marked handled so parent elements do not also handle the drop.
            FilesDropped?.Invoke(this, paths, target, move);
            e.Handled = true;
        };
    }
    /// <summary>
    /// True when target lies strictly inside the source folder. Example: source C:\a and target
    /// C:\a\b give true, but C:\ab gives false because of the added separator.
    /// </summary>
    static bool FileServiceInside(string source, string target)
        => target.StartsWith(source.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Open from PreparingCellForEdit until FinishRenameAsync clears renameEntry.
    /// </summary>
    public bool IsRenameEditing => renameEntry != null;
    internal TextBox? RenameEditor => renameEditor;
    /// <summary>
    /// The task of the latest FinishRenameAsync. It is complete when no rename is ending.
    /// </summary>
    internal Task WhenRenameSettled => renameCompletion;
    /// <summary>
    /// True while a slow-click rename is armed or a first name click is remembered.
    /// </summary>
    internal bool RenameDelayPending => renameTimer.IsEnabled || pendingRename != null || lastNameClick != null;
    /// <summary>
    /// Exception from the last rename commit. It is cleared when the next edit starts.
    /// </summary>
    internal Exception? LastRenameError { get; private set; }
    readonly DispatcherTimer renameTimer = new() { Interval = TimeSpan.FromMilliseconds(RenameClickDelayMilliseconds) };
    /// <summary>
    /// pendingRename is the entry armed by a slow click; renameEntry is the entry being edited.
    /// </summary>
    FileEntry? pendingRename, renameEntry;
    TextBox? renameEditor;
    /// <summary>
    /// Location when the edit began. Listings for this location are held, and listings for any
    /// other location end the edit.
    /// </summary>
    string renameLocation = "";
    /// <summary>
    /// Latest listing held while the edit is open, with its preserve flag.
    /// </summary>
    List<FileEntry>? deferredRenameEntries;
    bool deferredRenamePreserve;
    Task renameCompletion = Task.CompletedTask;
    /// <summary>
    /// explicitRename is set only around BeginEdit in BeginRename, and draggingRename records that
    /// the pointer moved. endingRename covers the gap between FinishRename and the async close.
    /// closingRename keeps OnRenameCellEditEnding out during cancellation, and renameViewPending
    /// marks an ApplyView that is waiting.
    /// </summary>
    bool explicitRename, draggingRename, endingRename, closingRename, renameViewPending;
    /// <summary>
    /// Path and tick count of the last plain single click on a name cell.
    /// </summary>
    string? lastNameClick;
    long lastNameClickAt;

    /// <summary>
    /// Disarms the slow-click rename and forgets the last name click.
    /// </summary>
    void ClearPendingRename()
    {
        renameTimer.Stop();
        pendingRename = null;
        lastNameClick = null;
        lastNameClickAt = 0;
        draggingRename = false;
    }
    /// <summary>
    /// Two plain clicks on the same sole selected name, 1200 to 4000 ms apart, arm the timer. After
    /// another 1200 ms the edit opens, if the selection is unchanged and no drag began. Keys, focus
    /// loss, context menus and unloading disarm it or end an open edit.
    /// </summary>
    void ConfigureRenameDelay()
    {
        GridView.BeginningEdit += (_, e) =>
        {
            // Explorer accepts F2 and its deliberate slow-click gesture, but no other in-place edit.
            if (!explicitRename || endingRename || !renameCompletion.IsCompleted || e.Column != GridView.Columns[0]) e.Cancel = true;
        };
        // Runs once the edit box exists. It records the edit, focuses the box, and for files
        // selects the name without its extension.
        GridView.PreparingCellForEdit += (_, e) =>
        {
            if (e.Column != GridView.Columns[0] || e.Row.Item is not FileEntry entry) return;
            ClearPendingRename();
            renameEntry = entry;
            renameLocation = Location;
            renameEditor = FindChild<TextBox>(e.EditingElement);
            LastRenameError = null;
            if (renameEditor is { } edit)
            {
                edit.Focus();
                // Example: for "report.final.pdf" the extension ".pdf" is 4 long, so the first 12
                // characters, "report.final", are selected. Folders get the whole name selected.
                var extensionLength = entry.IsDirectory ? 0 : Path.GetExtension(entry.Name).Length;
                edit.Select(0, Math.Max(0, entry.Name.Length - extensionLength));
            }
        };
        // Fires once and checks again that the armed entry is still the only selection, still in
        // the list, and not being dragged.
        renameTimer.Tick += (_, _) =>
        {
            renameTimer.Stop();
            var entry = pendingRename;
            pendingRename = null;
            if (entry != null && !IsRenameEditing && Selected.Count == 1 && Selected[0] == entry && !draggingRename && Entries.Contains(entry))
                BeginRename();
        };
        // The pane's tunneling handler runs before this grid handler, so clearing dragReady here
        // cancels a drag armed by a press made while editing.
        GridView.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (IsRenameEditing)
            {
                ClearPendingRename();
                dragReady = false;
                return;
            }
            renameTimer.Stop();
            pendingRename = null;
            var cell = FindParent<DataGridCell>(e.OriginalSource as DependencyObject);
            var row = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            // Only a plain single click on a name cell counts. Anything else forgets the previous
            // click.
            if (e.ClickCount != 1 || Keyboard.Modifiers != ModifierKeys.None
                || cell?.Column != GridView.Columns[0] || row?.Item is not FileEntry entry)
            {
                lastNameClick = null;
                return;
            }
            var now = Environment.TickCount64;
            var elapsed = now - lastNameClickAt;
            // The previous click must be on the same path and that entry must be the only
            // selection, so the click that first selects an item never arms a rename.
            var second = lastNameClick == entry.Path && Selected.Count == 1 && Selected[0] == entry;
            lastNameClick = entry.Path;
            lastNameClickAt = now;
            draggingRename = false;
            // Example: clicks at 0 and 1500 ms arm the rename, which opens near 2700 ms. Clicks
            // 800 ms apart do not arm it, and the second one becomes the new first click.
            if (second && elapsed is >= RenameClickDelayMilliseconds and < 4000)
            {
                pendingRename = entry;
                renameTimer.Start();
            }
        };
        // Ordinary drag consumes the second click but must not pending-rename the dropped selection.
        PreviewMouseMove += (_, e) =>
        {
            // Compares with dragStart from the pane's press handler, so moving past the drag
            // distance disarms any pending rename.
            if (e.LeftButton != MouseButtonState.Pressed || IsRenameEditing) return;
            var point = e.GetPosition(this);
            if (Math.Abs(point.X - dragStart.X) > SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(point.Y - dragStart.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                draggingRename = true;
                renameTimer.Stop();
                pendingRename = null;
            }
        };
        // Any key disarms a pending slow click.
        GridView.PreviewKeyDown += (_, e) =>
        {
            ClearPendingRename();
            // Enter commits and Escape cancels the open rename.
            if (IsRenameEditing && e.Key is Key.Enter or Key.Escape)
            {
                e.Handled = true;
                FinishRename(e.Key == Key.Enter);
            }
        };
        GridView.LostKeyboardFocus += (_, _) =>
        {
            ClearPendingRename();
            // A real focus change that survives this deferred check commits the rename.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // The check runs at Background priority after focus has settled, so focus moving
                // into the editor itself does not commit.
                if (IsRenameEditing && !endingRename && renameEditor?.IsKeyboardFocusWithin != true) FinishRename(true);
            });
        };
        // Right-click is a context gesture, not a slow name click.
        GridView.ContextMenuOpening += (_, _) => ClearPendingRename();
        // Unloading cancels an open rename without committing it.
        Unloaded += (_, _) =>
        {
            ClearPendingRename();
            if (IsRenameEditing && !endingRename) FinishRename(false);
        };
    }
    /// <summary>
    /// Works only on a single selection, and is refused while an edit is open, ending, or a commit
    /// task is still running. It switches the pane to grid view in Options, selects and scrolls to
    /// the entry, sets the name cell current and calls BeginEdit with explicitRename set, which the
    /// BeginningEdit handler requires.
    /// </summary>
    public void BeginRename()
    {
        ClearPendingRename();
        if (Selected.Count != 1 || IsRenameEditing || endingRename || !renameCompletion.IsCompleted) return;
        var entry = Selected[0];
        Options.LargeIcons = false;
        ApplyView();
        GridView.SelectedItem = entry;
        GridView.ScrollIntoView(entry);
        // UpdateLayout builds the row after ScrollIntoView, so BeginEdit can find the name cell.
        GridView.UpdateLayout();
        GridView.CurrentCell = new(entry, GridView.Columns[0]);
        GridView.Focus();
        // Only this explicit request may start the edit.
        explicitRename = true;
        try { GridView.BeginEdit(); }
        finally { explicitRename = false; }
    }
    /// <summary>
    /// Handles the grid's own end of edit for the name column. During CloseRenameEditTransaction it
    /// lets the cancel through. Otherwise it cancels the grid's end and routes a commit or cancel
    /// to FinishRename.
    /// </summary>
    void OnRenameCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Column != GridView.Columns[0] || e.Row.Item is not FileEntry) return;
        ClearPendingRename();
        if (closingRename) return;
        // The pane finishes the rename itself, so the grid's own edit end is cancelled.
        e.Cancel = true;
        if (!endingRename) FinishRename(e.EditAction == DataGridEditAction.Commit);
    }
    /// <summary>
    /// Takes the editor's text, or the unchanged name if there is no editor, marks the edit as
    /// ending and starts the async finish. Calls made while it is ending are ignored.
    /// </summary>
    internal void FinishRename(bool commit)
    {
        ClearPendingRename();
        if (renameEntry == null || endingRename) return;
        endingRename = true;
        var entry = renameEntry;
        var value = renameEditor?.Text ?? entry.Name;
        renameCompletion = FinishRenameAsync(entry, value, commit);
    }
    /// <summary>
    /// First yields at Background priority so the triggering event completes before the edit is
    /// torn down. It then closes the grid edit, clears the rename state, applies held rows and
    /// views, and redraws. Commit handlers run only for a real change. Exceptions are stored in
    /// LastRenameError instead of being thrown, and the finally block replays anything held
    /// meanwhile unless a new edit has begun.
    /// </summary>
    async Task FinishRenameAsync(FileEntry entry, string value, bool commit)
    {
        await Dispatcher.Yield(DispatcherPriority.Background);
        try
        {
            // Close the grid's edit transaction before any deferred snapshot replaces the rows.
            try { CloseRenameEditTransaction(); }
            finally { renameEntry = null; renameEditor = null; endingRename = false; }
            ApplyDeferredRenameView();
            RedrawRenameCells();
            // Compared ordinally, so a change of case alone, such as "a.txt" to "A.txt", still
            // commits.
            if (commit && !string.Equals(value, entry.Name, StringComparison.Ordinal))
            {
                if (RenameCommitRequested is { } asyncCommit)
                {
                    // Handlers are awaited in order. An exception stops the rest and lands in
                    // LastRenameError.
                    foreach (var handler in asyncCommit.GetInvocationList().Cast<Func<FilePane, FileEntry, string, Task>>())
                        await handler(this, entry, value);
                }
                else RenameRequested?.Invoke(this, entry, value);
            }
        }
        catch (Exception ex) { LastRenameError = ex; }
        finally
        {
            ClearPendingRename();
            if (!IsRenameEditing)
            {
                ApplyDeferredRenameView();
                RedrawRenameCells();
            }
        }
    }

    /// <summary>
    /// Returns true if the rows were held. For the edit's own location the newest listing replaces
    /// any held one. For another location the edit is closed without commit, held state is dropped,
    /// and false lets SetEntries apply the rows at once.
    /// </summary>
    bool DeferEntriesForRename(IEnumerable<FileEntry> entries, bool preserve)
    {
        if (!IsRenameEditing) return false;
        if (string.Equals(Location, renameLocation, StringComparison.OrdinalIgnoreCase))
        {
            // Hold the snapshot for the same location until the rename ends.
            deferredRenameEntries = entries.ToList();
            // Always true, so the selection survives when the held rows are applied.
            deferredRenamePreserve = true;
            return true;
        }
        try { CloseRenameEditTransaction(); }
        finally
        {
            renameEntry = null; renameEditor = null; deferredRenameEntries = null;
            renameViewPending = false; ClearPendingRename();
        }
        return false;
    }
    /// <summary>
    /// Cancels the cell and row edits on the grid and on its editable view, so no open item edit
    /// blocks a later Reset or Refresh. closingRename is saved and restored so nested calls stay
    /// marked.
    /// </summary>
    void CloseRenameEditTransaction()
    {
        var earlier = closingRename;
        closingRename = true;
        try
        {
            // Reloads the editor text from the source before cancelling. The typed text was
            // already captured in FinishRename.
            renameEditor?.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            GridView.CancelEdit(DataGridEditingUnit.Cell);
            GridView.CancelEdit(DataGridEditingUnit.Row);
            // An open add is cancelled. An open item edit is cancelled where allowed and committed
            // otherwise, so the view never stays in edit mode.
            if (GridView.Items is IEditableCollectionView rows)
            {
                if (rows.IsAddingNew) rows.CancelNew();
                if (rows.IsEditingItem)
                {
                    if (rows.CanCancelEdit) rows.CancelEdit();
                    else rows.CommitEdit();
                }
            }
            // The row edit is cancelled again once the view has left edit mode.
            GridView.CancelEdit(DataGridEditingUnit.Row);
        }
        finally { closingRename = earlier; }
    }
    /// <summary>
    /// Does nothing while an edit is open. Held rows are applied only if the pane is still at the
    /// edit's location, and a pending ApplyView runs once.
    /// </summary>
    void ApplyDeferredRenameView()
    {
        if (IsRenameEditing) return;
        if (deferredRenameEntries is { } rows)
        {
            deferredRenameEntries = null;
            if (string.Equals(Location, renameLocation, StringComparison.OrdinalIgnoreCase))
                SetEntries(rows, deferredRenamePreserve);
        }
        if (renameViewPending) { renameViewPending = false; ApplyView(); }
    }
    // Redraw the rows once the rename has ended.
    void RedrawRenameCells()
    {
        // Refresh rebuilds the item containers, so cells show current values after the cancelled
        // edit.
        if (IsRenameEditing || closingRename) return;
        GridView.Items.Refresh();
        IconView.Items.Refresh();
        GridView.UpdateLayout();
        GridView.InvalidateVisual();
    }
    /// <summary>
    /// Adds streamed search results in the order they arrive, without sorting, filtering or
    /// duplicate rows. updating stays set so the additions raise no selection events.
    /// </summary>
    public void AppendSearchResults(IEnumerable<FileEntry> rows)
    {
        // An empty Entries marks a new search, so paths from the last search are forgotten.
        if (Entries.Count == 0) searchRows.Clear();
        updating = true;
        try
        {
            // Sorting during a live recursive scan makes rows visibly jump. Preserve arrival order,
            // but do not change the view while a rename edit is open.
            if (CollectionViewSource.GetDefaultView(Entries) is ListCollectionView liveView
                && !liveView.IsEditingItem
                && !liveView.IsAddingNew)
            {
                if (liveView.CustomSort != null) liveView.CustomSort = null;
                if (liveView.Filter != null) liveView.Filter = null;
            }
            foreach (var entry in rows)
            {
                if (searchRows.TryGetValue(entry.Path, out var existing))
                {
                    // A repeated path with a hit updates the existing row, and one without a hit
                    // is ignored.
                    if (entry.Hit != null) existing.UpdateSearchHit(entry);
                    continue;
                }
                // Rows added here get their cut marker directly, since this path never calls
                // RefreshClipboard.
                entry.IsCut211 = ClipboardState.IsCut(entry.Path);
                searchRows[entry.Path] = entry;
                Entries.Add(entry);
            }
        }
        finally { updating = false; }
    }
    /// <summary>
    /// Loads the thumbnail for the Image's entry when the image loads.
    /// </summary>
    async void OnRenderImage(object sender, RoutedEventArgs args)
    { if (sender is Image image && image.DataContext is FileEntry entry) await ThumbnailLoader.LoadAsync(image, entry); }
    void OnUnloadImage(object sender, RoutedEventArgs args) { if (sender is Image image) ThumbnailLoader.Unload(image); }
    static bool IsSearchDetail(DataGridColumn c) => c.SortMemberPath is "Snippet" or "MatchLocation" or "MatchKind";

    public bool IsRegionSelecting => region211;
    /// <summary>
    /// A plain press on empty space in the visible view starts a box selection. It snapshots the
    /// selection and modifiers, anchors in content coordinates, captures the mouse and starts the
    /// timer. Moves and timer ticks update the box, and release or lost capture end it keeping the
    /// selection. Unloading ends it and restores the earlier selection.
    /// </summary>
    void ConfigureRegion()
    {
        selectionCanvas.Children.Add(selectionBox);
        surface211.Children.Add(selectionCanvas);
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            var source = e.OriginalSource as DependencyObject;
            // Ignored in task mode, during rename, on multi-clicks, and when the press lands on an
            // item, scroll bar, header, button or text box, so those keep their normal behavior.
            if (Mode == "todo" || IsRenameEditing || e.ClickCount != 1
                || At(source) != null || FindParent<ScrollBar>(source) != null
                || FindParent<DataGridColumnHeader>(source) != null || FindParent<ButtonBase>(source) != null
                || FindParent<TextBox>(source) != null)
                return;
            var surface = (FrameworkElement)(Options.LargeIcons ? IconView : GridView);
            // The press must be over the visible list itself.
            if (!surface.IsMouseOver) return;
            regionBefore = Selected.ToHashSet();
            regionModifiers = Keyboard.Modifiers;
            regionAnchor = ContentPoint(Mouse.GetPosition(surface));
            regionNavigation = NavigationId;
            regionLocation = Location;
            region211 = true; regionMoved = false; dragReady = false;
            ClearPendingRename();
            Activated?.Invoke(this);
            // Without modifiers the box starts from an empty selection. Ctrl and Shift keep the
            // snapshot as the baseline.
            if (regionModifiers == ModifierKeys.None) ApplySelection(new HashSet<FileEntry>());
            Focus();
            // Capture lets moves and the release outside the pane still arrive.
            CaptureMouse();
            selectionTimer.Start();
            // Marked handled so the list control does not run its own press handling.
            e.Handled = true;
        };
        PreviewMouseMove += (_, e) =>
        {
            if (!region211 || e.LeftButton != MouseButtonState.Pressed) return;
            UpdateRegion();
            e.Handled = true;
        };
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!region211) return;
            UpdateRegion();
            EndRegion(false);
            e.Handled = true;
        };
        // Losing capture ends the box and keeps the current selection.
        LostMouseCapture += (_, _) => { if (region211) EndRegion(false); };
        Unloaded += (_, _) => EndRegion(true);
        // If the release was missed, the box ends. Within 20 px below the header the view scrolls
        // up a line, and within 20 px of the bottom it scrolls down. The box is then redrawn
        // because the content moved under a still pointer.
        selectionTimer.Tick += (_, _) =>
        {
            if (!region211) return;
            if (Mouse.LeftButton != MouseButtonState.Pressed) { EndRegion(false); return; }
            var surface = (FrameworkElement)(Options.LargeIcons ? IconView : GridView);
            var local = Mouse.GetPosition(surface);
            if (FindChild<ScrollViewer>(surface) is { } scroll)
            {
                if (local.Y < HeaderHeight() + 20) scroll.LineUp();
                else if (local.Y > surface.ActualHeight - 20) scroll.LineDown();
            }
            UpdateRegion();
        };
    }
    /// <summary>
    /// The header height is 0 in icon view. In the grid it is the header presenter's height, or 26
    /// if the presenter is not found.
    /// </summary>
    double HeaderHeight() => Options.LargeIcons ? 0
        : FindChild<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(GridView)?.ActualHeight ?? 26;
    /// <summary>
    /// Turns a view point into a content point. The grid's vertical offset is multiplied by
    /// RowHeight as a count of rows, while the icon list's offset is used as it is. Example: grid
    /// scrolled 10 rows, RowHeight 30, point Y 100, header 26 gives 100 - 26 + 300 = 374, which is
    /// row 12.
    /// </summary>
    Point ContentPoint(Point point)
    {
        var scroll = FindChild<ScrollViewer>(Options.LargeIcons ? IconView : GridView);
        var rows = (scroll?.VerticalOffset ?? 0) * (Options.LargeIcons ? 1 : GridView.RowHeight);
        return new(point.X + (scroll?.HorizontalOffset ?? 0), point.Y - HeaderHeight() + rows);
    }
    /// <summary>
    /// Returns whether a box selection was active before this call cancelled it.
    /// </summary>
    public bool CancelRegionSelection()
    {
        if (!region211) return false;
        EndRegion(true);
        return true;
    }
    /// <summary>
    /// Ends box selection. The snapshot is restored only if no navigation or location change
    /// happened, since the old entries may be gone.
    /// </summary>
    void EndRegion(bool restore)
    {
        if (!region211) return;
        region211 = false;
        selectionTimer.Stop();
        selectionBox.Visibility = Visibility.Collapsed;
        // A restore requested after a navigation is skipped.
        if (restore && NavigationId == regionNavigation && Location == regionLocation)
            ApplySelection(regionBefore);
        if (IsMouseCaptured) ReleaseMouseCapture();
    }
    /// <summary>
    /// Ends the box if the pane navigated. The box then waits until the pointer passes the drag
    /// distance from the anchor, and after that it updates on every call. Selection uses content
    /// coordinates while the drawn box uses view coordinates.
    /// </summary>
    void UpdateRegion()
    {
        if (!region211) return;
        if (NavigationId != regionNavigation || Location != regionLocation) { EndRegion(false); return; }
        var surface = (FrameworkElement)(Options.LargeIcons ? IconView : GridView);
        var point = Mouse.GetPosition(surface);
        var current = ContentPoint(point);
        // Once regionMoved is set, small moves back toward the anchor still update.
        if (!regionMoved
            && Math.Abs(current.X - regionAnchor.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(current.Y - regionAnchor.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        regionMoved = true;
        var contentRect = new Rect(regionAnchor, current);
        SelectContentRegion(contentRect, regionModifiers, regionBefore);

        // The box is drawn in view coordinates and clamped to the canvas.
        var startView = new Point(regionAnchor.X - current.X + point.X, regionAnchor.Y - current.Y + point.Y);
        // startView places the anchor back into view coordinates by the scroll change since the
        // press, which can lie off-screen. Clamping keeps the drawn box inside the canvas.
        var start = surface.TranslatePoint(startView, selectionCanvas);
        var end = surface.TranslatePoint(point, selectionCanvas);
        start = new(Math.Clamp(start.X, 0, selectionCanvas.ActualWidth), Math.Clamp(start.Y, 0, selectionCanvas.ActualHeight));
        end = new(Math.Clamp(end.X, 0, selectionCanvas.ActualWidth), Math.Clamp(end.Y, 0, selectionCanvas.ActualHeight));
        var rect = new Rect(start, end);
        Canvas.SetLeft(selectionBox, rect.Left); Canvas.SetTop(selectionBox, rect.Top);
        selectionBox.Width = rect.Width; selectionBox.Height = rect.Height;
        selectionBox.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Hit-tests by geometry instead of by containers, so virtualized rows off-screen can still be
    /// selected. Grid rows are RowHeight high and span the full width. Tiles sit in 132×128 cells,
    /// inset 4 px to 124×120. Only indexes from the region's top to bottom are tested. Example: top
    /// 40, bottom 100, RowHeight 30 tests rows 1 to 3.
    /// </summary>
    public void SelectContentRegion(Rect region, ModifierKeys modifiers, ISet<FileEntry>? baseline = null)
    {
        var all = (Options.LargeIcons ? IconView.Items.Cast<FileEntry>() : GridView.Items.Cast<FileEntry>()).ToArray();
        var hit = new HashSet<FileEntry>();
        var width = Math.Max(1, Options.LargeIcons ? IconView.ActualWidth : GridView.ActualWidth);
        // The icon column count is the viewport width, or the control width if the viewport is not
        // over 1, divided by 132 and at least 1. Example: 400 gives 3 columns.
        var columns = Math.Max(1, (int)((FindChild<ScrollViewer>(IconView)?.ViewportWidth is > 1 and var viewport ? viewport : width) / 132));
        var first = Math.Max(0, (int)Math.Floor(region.Top / (Options.LargeIcons ? 128 : GridView.RowHeight))
            * (Options.LargeIcons ? columns : 1));
        var last = Math.Min(all.Length - 1, ((int)Math.Floor(region.Bottom / (Options.LargeIcons ? 128 : GridView.RowHeight)) + 1)
            * (Options.LargeIcons ? columns : 1) - 1);
        for (var i = first; i <= last; i++)
        {
            var bounds = Options.LargeIcons ? new Rect(i % columns * 132 + 4, i / columns * 128 + 4, 124, 120)
                : new Rect(0, i * GridView.RowHeight, width, GridView.RowHeight);
            if (region.IntersectsWith(bounds)) hit.Add(all[i]);
        }
        var desired = baseline is null ? [] : baseline.ToHashSet();
        // Ctrl toggles hits against the baseline: Add fails for an entry already there, so it is
        // removed. Shift adds the hits, and no modifier replaces the baseline with the hits.
        if (modifiers.HasFlag(ModifierKeys.Control)) foreach (var entry in hit) { if (!desired.Add(entry)) desired.Remove(entry); }
        else if (modifiers.HasFlag(ModifierKeys.Shift)) desired.UnionWith(hit);
        else desired = hit;
        ApplySelection(desired);
    }
    public void ClearSelection211() => ApplySelection(new HashSet<FileEntry>());
    /// <summary>
    /// Changes only the visible control's selection. It removes unwanted items and adds wanted ones
    /// still in Entries, silently, then raises one SelectionChanged if notify is set.
    /// </summary>
    void ApplySelection(ISet<FileEntry> wanted, bool notify = true)
    {
        var selected = Options.LargeIcons ? IconView.SelectedItems : GridView.SelectedItems;
        updating = true;
        try
        {
            // Copied with ToArray because the selection list is changed inside the loop.
            foreach (var remove in selected.Cast<FileEntry>().Where(e => !wanted.Contains(e)).ToArray()) selected.Remove(remove);
            foreach (var add in wanted) if (!selected.Contains(add) && Entries.Contains(add)) selected.Add(add);
        }
        finally { updating = false; }
        if (notify) SelectionChanged();
    }
    /// <summary>
    /// The tile template binds the rounded border to the item's Background and BorderBrush, so the
    /// hover and selection triggers show on it.
    /// </summary>
    void ConfigureTileStyle()
    {
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(1)));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
        style.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Top));
        style.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(ForegroundProperty, Application.Current.Resources["ExplorerText"]));
        // A transparent 1 px border keeps tiles the same size when the selection accent border
        // appears.
        style.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(BorderBrushProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(FocusVisualStyleProperty, null));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        border.SetValue(MarginProperty, new Thickness(2));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
        content.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
        content.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding("ContentTemplate") { RelativeSource = RelativeSource.TemplatedParent });
        border.AppendChild(content);
        style.Setters.Add(new Setter(TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border }));
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(BackgroundProperty, Application.Current.Resources["ExplorerHover"]));
        style.Triggers.Add(hover);
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(BackgroundProperty, Application.Current.Resources["ExplorerSelection"]));
        selected.Setters.Add(new Setter(BorderBrushProperty, Application.Current.Resources["ExplorerAccent"]));
        style.Triggers.Add(selected);
        IconView.ItemContainerStyle = style;
    }
    /// <summary>
    /// Selects entries by path without regard to case; unknown paths are ignored. silent suppresses
    /// the SelectionChanged notification.
    /// </summary>
    public void SetSelectionPaths(IEnumerable<string> paths, bool silent = false)
    {
        var wanted = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        ApplySelection(Entries.Where(e => wanted.Contains(e.Path)).ToHashSet(), !silent);
    }

    public TodoPanel? TodoView { get; private set; }
    /// <summary>
    /// Creates the task panel hidden on the shared surface. Its visibility then follows Mode.
    /// </summary>
    public void ConfigureTodo(AppServices services)
    {
        TodoView = new(services) { Visibility = Visibility.Collapsed };
        surface211.Children.Add(TodoView);
        UpdateTasksVisibility();
    }
    /// <summary>
    /// Returns early while the list views are not yet assigned, as when Mode is set during
    /// construction. Task mode hides both views and refreshes the panel. Leaving task mode only
    /// hides the panel, and ApplyView shows the views again.
    /// </summary>
    void UpdateTasksVisibility()
    {
        if (GridView is null || IconView is null) return;
        var tasks = Mode == "todo";
        if (TodoView != null) TodoView.Visibility = tasks ? Visibility.Visible : Visibility.Collapsed;
        if (tasks) { GridView.Visibility = IconView.Visibility = Visibility.Collapsed; TodoView?.Refresh(false); }
    }

    void OnCloseRequested()
    {
        ClosePaneRequested?.Invoke(this);
    }
    void OnActivated()
    {
        Activated?.Invoke(this);
    }
    void OnChooseFolder()
    {
        ChooseFolder?.Invoke(this);
    }
    /// <summary>
    /// Activated comes first, so the host knows which pane the path request is for.
    /// </summary>
    void OnPathRequested(string path)
    {
        Activated?.Invoke(this);
        PathRequested?.Invoke(this, path);
    }
    /// <summary>
    /// Selection changes from either control go through SelectionChanged, which stays quiet while
    /// updating is set.
    /// </summary>
    void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectionChanged();
    }
    void OnIconSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectionChanged();
    }
    void OnGridFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!updating) Activated?.Invoke(this);
    }
    void OnIconFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!updating) Activated?.Invoke(this);
    }
    /// <summary>
    /// Opens only when the double click lands on a row, so a double click on a header or empty
    /// space does not open the selected item.
    /// </summary>
    void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridView.SelectedItem is FileEntry x
            && FindParent<DataGridRow>(e.OriginalSource as DependencyObject) != null)
        {
            e.Handled = true;
            OpenRequested?.Invoke(this, x);
        }
    }
    void OnIconDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (IconView.SelectedItem is FileEntry x)
        {
            e.Handled = true;
            OpenRequested?.Invoke(this, x);
        }
    }
    /// <summary>
    /// Takes over the grid's sorting. Clicking the current sort column flips the direction, and any
    /// other column starts ascending. Example: Name ascending, then click Name gives descending;
    /// then click Size gives Size ascending.
    /// </summary>
    void OnSorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        Options.Descending = Options.Sort == e.Column.SortMemberPath && !Options.Descending;
        Options.Sort = e.Column.SortMemberPath;
        ApplyView();
        ViewChanged?.Invoke(this);
    }
    /// <summary>
    /// A right click on an unselected row selects only that row. On an already selected row the
    /// whole selection is kept, so the menu acts on all of it.
    /// </summary>
    void OnGridRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var row = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
        var entry = row?.Item as FileEntry;
        if (entry != null && !GridView.SelectedItems.Contains(entry))
        {
            GridView.SelectedItem = entry;
            GridView.Focus();
        }
    }
    /// <summary>
    /// Hovering over a folder row targets that folder, otherwise Location. Move and copy follow the
    /// same rule as the drop, and a valid target gets a 2 px accent border.
    /// </summary>
    void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) { e.Effects = DragDropEffects.None; return; }
        var destinationEntry = At(e.OriginalSource as DependencyObject);
        var target = destinationEntry?.IsDirectory == true ? destinationEntry.Path : Location;
        // Invalid when the target is not rooted, is itself a dragged path, or lies inside a
        // dragged folder.
        var valid = Path.IsPathRooted(target) && !paths.Any(p => string.Equals(p, target, StringComparison.OrdinalIgnoreCase) || FileServiceInside(p, target));
        var move = e.KeyStates.HasFlag(DragDropKeyStates.ControlKey)
            || (!e.KeyStates.HasFlag(DragDropKeyStates.ShiftKey) && paths.All(p => string.Equals(Path.GetPathRoot(p), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase)));
        e.Effects = valid ? (move ? DragDropEffects.Move : DragDropEffects.Copy) : DragDropEffects.None;
        BorderThickness = new(valid ? 2 : 0);
        SetResourceReference(BorderBrushProperty, "ExplorerAccent");
        e.Handled = true;
    }
}
