/*
 * Builds the window's navigation tree, runs the tabs and the two-pane session behind each tab, and
 * builds the popup command menus. Each TabItem's Tag holds a FolderSession, and the session field
 * tracks the selected one. RestoreSessionAsync replays that session into LeftPane and RightPane by
 * navigating them. The updatingTree and changingTabs flags stop the selection handlers from
 * reacting while this code changes the tree or the tab list itself, and ready gates all
 * navigation. Menus go through Menu, which turns text/action/checked tuples into a popup and
 * reports exceptions from the actions through Notify.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AIExplorer.Core;

namespace AIExplorer;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole tree on every call. updatingTree stays true for the whole rebuild, so
    /// OnTreeSelected and the recycle-bin handlers ignore the selection events raised while items
    /// are cleared and re-added.
    /// </summary>
    private void BuildTree()
    {
        updatingTree = true;
        BeginTreeFolderRebuild();
        NavigationTree.Items.Clear();
        NavigationTree.Items.Add(TreeItem("홈", "home"));
        var todo = TreeItem("내 할 일", "todo");
        todo.Header = Views.TodoPanel.TodoTitle("내 할 일");
        NavigationTree.Items.Add(todo);
        var favorites = TreeItem("즐겨찾기", "favorites");
        EnableSavedFolderExpansion(favorites, true);
        NavigationTree.Items.Add(favorites);
        var recent = TreeItem("최근 항목", "recent");
        EnableSavedFolderExpansion(recent, false);
        NavigationTree.Items.Add(recent);
        var bin = TreeItem("휴지통", "shell:RecycleBinFolder");
        var binIcon = Views.ToolbarIconFactory.Create("recycle-bin"); binIcon.Width = binIcon.Height = 16; binIcon.Margin = new System.Windows.Thickness(0, 0, 7, 0);
        // Replaces the first child of the header panel with a 16-pixel recycle-bin icon. If the
        // header is not a StackPanel, the default header from TreeItem is kept.
        if (bin.Header is StackPanel binHeader) { binHeader.Children.RemoveAt(0); binHeader.Children.Insert(0, binIcon); }
        bin.ToolTip = "Windows 휴지통 열기";
        System.Windows.Automation.AutomationProperties.SetName(bin, "휴지통");
        // The bin opens on mouse-up or on Enter rather than through selection, because
        // OnTreeSelected skips its tag. Repeated Enter events are ignored, so holding the key
        // opens it once.
        bin.MouseLeftButtonUp += (_, e) =>
        {
            if (!ready || updatingTree) return;
            e.Handled = true;
            Safe(() => OpenTreePathAsync(RecycleBinShortcut));
        };
        bin.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter || e.IsRepeat) return;
            e.Handled = true;
            Safe(() => OpenTreePathAsync(RecycleBinShortcut));
        };
        NavigationTree.Items.Add(bin);
        // A special folder is added only when its path is not blank.
        foreach (var (name, path) in new[] { ("바탕 화면", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)), ("다운로드", DownloadsFolderPath()), ("문서", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)), ("사진", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)), ("음악", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)), ("동영상", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)) })
            if (!string.IsNullOrWhiteSpace(path)) NavigationTree.Items.Add(TreeItem(name, path, path, true));
        // Each drive is labelled with the first two characters of its root, so "C:\" becomes "C:".
        // An exception while building one drive's item skips only that drive.
        var computer = TreeItem("내 PC", "computer"); computer.IsExpanded = true; foreach (var d in DriveInfo.GetDrives()) { try { var item = TreeItem(d.Name[..2] + " 드라이브", d.Name, d.Name, true); computer.Items.Add(item); } catch { } }
        NavigationTree.Items.Add(computer);
        var tags = TreeItem("태그", "tags"); tags.IsExpanded = true;
        // Tags used in stored metadata are merged with defined tags and deduplicated
        // case-insensitively. Distinct keeps the first spelling it meets, and metadata tags come
        // first.
        var tagNames = services.Store.AllMeta().SelectMany(m => m.Tags).Concat(services.Store.Get<List<TagDefinition>>("tags", []).Select(t => t.Name)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t);
        var tagItems = new Dictionary<string, TreeViewItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var tag in tagNames.ToArray())
        {
            // Slash-separated tags become nested nodes. "proj/a" and "proj/b" share one "proj"
            // node tagged "tag:proj", and their children carry the full path, such as
            // "tag:proj/a". The case-insensitive lookup makes "Proj/x" reuse that node, and a
            // prefix gets a node even when it is not a tag itself.
            var parts = tag.Split('/'); var parent = tags; for (var index = 0; index < parts.Length; index++)
            {
                var key = string.Join("/", parts.Take(index + 1)); if (!tagItems.TryGetValue(key, out var item)) { item = TreeItem(parts[index], "tag:" + key); tagItems[key] = item; parent.Items.Add(item); } parent = item;
            }
        }
        NavigationTree.Items.Add(tags);
        var searches = services.Store.Get<List<SearchPreset>>("searches", []);
        // The saved-search group appears only when at least one preset exists. Each child's tag is
        // "search:" plus the preset name.
        if (searches.Count > 0) {
            var saved = TreeItem("저장한 검색", "searches"); saved.IsExpanded = true;
            foreach (var preset in searches) saved.Items.Add(TreeItem(preset.Name, "search:" + preset.Name));
            NavigationTree.Items.Add(saved);
        }
        updatingTree = false;
    }
    /// <summary>
    /// Grouping nodes and the bin are not navigable here, and nothing happens while the tree is
    /// being rebuilt.
    /// </summary>
    private async void OnTreeSelected(object sender, RoutedPropertyChangedEventArgs<object> e) { if (!ready || updatingTree || e.NewValue is not TreeViewItem item || item.Tag is not string path || path is "tags" or "searches" or "dummy" or "shell:RecycleBinFolder") return; await Safe(async () => await OpenTreePathAsync(path)); }
    /// <summary>
    /// A new session's history starts with only its path. changingTabs is set around the selection
    /// change so OnTabChanged does not restore the session too, and session is assigned directly.
    /// Loading happens only when navigate is set and the window is ready. Every press records its
    /// window-relative position as the drag start.
    /// </summary>
    private void AddTab(string path, bool navigate = true) { var model = new FolderSession { Path = path, History = [path] }; var tab = new TabItem { Tag = model, MinWidth = 170, MaxWidth = 260 }; System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(tab, true); tab.PreviewMouseLeftButtonDown += (_, e) => tabDragStart = e.GetPosition(this); FolderTabs.Items.Add(tab); changingTabs = true; FolderTabs.SelectedItem = tab; changingTabs = false; session = model; UpdateTabHeader(); if (navigate && ready) Safe(() => RestoreSessionAsync(model)); }
    /// <summary>
    /// Drags never start from pinned tabs or from buttons inside the tab. A drag starts only after
    /// the pointer moves past the system minimum distance on either axis. tabDragStart is cleared
    /// so one press starts at most one drag. The data carries the TabItem itself.
    /// </summary>
    private void OnTabDrag(object sender, System.Windows.Input.MouseEventArgs e) { if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || sender is not TabItem tab || ((FolderSession)tab.Tag).Pinned || FindParentButton(e.OriginalSource as DependencyObject) != null || tabDragStart is null) return; var start = tabDragStart.Value; var p = e.GetPosition(this); if (Math.Abs(p.X - start.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(p.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return; tabDragStart = null; var data = new System.Windows.DataObject("AIExplorer.Tab", tab); System.Windows.DragDrop.DoDragDrop(tab, data, System.Windows.DragDropEffects.Move); }
    /// <summary>
    /// The target index is read before the dragged tab is removed. With tabs A,B,C, dropping A on C
    /// gives index 2, so removal yields B,C and insertion yields B,C,A. Dropping C on A gives
    /// C,A,B. The dropped tab is then selected and its session restored explicitly.
    /// </summary>
    private void OnTabDrop(object sender, System.Windows.DragEventArgs e) { if (sender is not TabItem target || e.Data.GetData("AIExplorer.Tab") is not TabItem dragged || ReferenceEquals(target, dragged)) return; var index = FolderTabs.Items.IndexOf(target); changingTabs = true; FolderTabs.Items.Remove(dragged); FolderTabs.Items.Insert(index, dragged); FolderTabs.SelectedItem = dragged; session = (FolderSession)dragged.Tag; changingTabs = false; e.Handled = true; Safe(() => RestoreSessionAsync(session)); }
    /// <summary>
    /// Pinned tabs cannot close. Closing the last tab navigates it home instead, so at least one
    /// tab always remains. Closed sessions go onto closedTabs for later recovery.
    /// </summary>
    private void CloseTab(TabItem item) { var model = (FolderSession)item.Tag; if (model.Pinned) return; if (FolderTabs.Items.Count == 1) { Safe(() => NavigateAsync("home", record: true)); return; } closedTabs.Add(model); FolderTabs.Items.Remove(item); }
    /// <summary>
    /// Reopens the most recently closed tab (last in, first out). AddTab creates a fresh session
    /// with new history, so only Path, RightPath and Split carry over, set before the restore reads them.
    /// </summary>
    private void RestoreClosedTab() { if (closedTabs.Count == 0) return; var model = closedTabs[^1]; closedTabs.RemoveAt(closedTabs.Count - 1); AddTab(model.Path, false); session.RightPath = model.RightPath; session.Split = model.Split; Safe(() => RestoreSessionAsync(session)); }
    /// <summary>
    /// The Source check drops SelectionChanged events that bubble up from selectors nested inside
    /// the tab content.
    /// </summary>
    private async void OnTabChanged(object sender, SelectionChangedEventArgs e) { if (!ready || changingTabs || !ReferenceEquals(e.Source, FolderTabs) || FolderTabs.SelectedItem is not TabItem item) return; var model = (FolderSession)item.Tag; session = model; await Safe(() => RestoreSessionAsync(model)); }
    private async Task RestoreSessionAsync(FolderSession model)
    {
        // Each call takes a new generation number. When it finishes, the address and status are
        // updated only if no newer restore, tab switch, pane navigation or split change happened
        // meanwhile. If the user switches from tab A to B quickly, A's restore sees the generation
        // move on and stops.
        if (disposed || !ReferenceEquals(session, model)) return;
        var request = ++sessionRestoreGeneration;
        var leftPath = model.Path;
        // With no stored right path, the right pane mirrors the left path.
        var rightPath = model.RightPath.Length > 0 ? model.RightPath : model.Path;
        var split = model.Split;
        // Cancels every navigation in flight before new ones start.
        foreach (var cancellation in navigation.Values.ToArray()) cancellation.Cancel();
        CancelSelectionPreview(true);
        active = LeftPane;
        // load is false because this method navigates the panes itself below.
        SetSplit(split, false);
        if (!split)
        {
            // Bumping NavigationId makes any right-pane navigation still running stale. The pane
            // is then reset to an empty home state and tied to this session.
            RightPane.NavigationId++;
            RightPane.Location = "home"; RightPane.Mode = "";
            RightPane.SetEntries([], false);
            paneSessions[RightPane] = model;
        }
        Task left = NavigateAsync(leftPath, LeftPane, record: false, activate: false);
        // Each pane's NavigationId is captured right after its navigation starts, then compared at
        // the end to detect a newer navigation.
        long leftRequest = LeftPane.NavigationId;
        Task right = Task.CompletedTask;
        long rightRequest = RightPane.NavigationId;
        if (split)
        {
            right = NavigateAsync(rightPath, RightPane, record: false, activate: false);
            rightRequest = RightPane.NavigationId;
        }
        await Task.WhenAll(left, right);
        if (disposed || request != sessionRestoreGeneration || !ReferenceEquals(session, model) ||
            LeftPane.NavigationId != leftRequest || RightPane.NavigationId != rightRequest || model.Split != split)
            return;
        UpdateAddress(); UpdateStatus();
    }
    /// <summary>
    /// Writes to the current session. Turning split off makes the left pane active. Turning it on
    /// with load set fills the right pane only if it still shows home, using the session's right
    /// path or else the active pane's location.
    /// </summary>
    public void SetSplit(bool enabled, bool load = true)
    {
        session.Split = enabled;
        RightPane.Visibility = enabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RightPaneColumn.Width = enabled ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);
        SplitDivider.Width = new System.Windows.GridLength(enabled ? 4 : 0);
        LeftPane.ShowSplitHeader(enabled);
        RightPane.ShowSplitHeader(enabled);
        UpdateSplitButton();
        if (!enabled) { active = LeftPane; UpdateAddress(); }
        else if (load && RightPane.Location == "home") Safe(() => NavigateAsync(session.RightPath.Length > 0 ? session.RightPath : active.Location, RightPane, record: false, activate: false));
    }
    /// <summary>
    /// The setting is saved at once. When the preview is shown, it gets the active location and
    /// selection, and it loads content only if something is selected.
    /// </summary>
    public void SetPreview(bool visible) { services.Settings.PreviewVisible = visible; PreviewColumn.Width = new System.Windows.GridLength(visible ? 370 : 0); PreviewDivider.Width = new System.Windows.GridLength(visible ? 4 : 0); PreviewPane.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; UpdatePreviewButton(visible); services.Store.Set("settings", services.Settings); if (visible) { PreviewPane.SetAiContext(active.Location, active.Selected); if (active.Selected.Count > 0) Safe(() => ShowSelectionAsync(active)); } }
    private void OnNewTab(object sender, System.Windows.RoutedEventArgs e) => AddTab("home");
    private async void OnBack(object sender, System.Windows.RoutedEventArgs e) => await Safe(() => GoHistoryAsync(-1));
    private async void OnForward(object sender, System.Windows.RoutedEventArgs e) => await Safe(() => GoHistoryAsync(1));
    /// <summary>
    /// Works only for real directories. Virtual locations such as "home" and drive roots with no
    /// parent do nothing.
    /// </summary>
    private async void OnUp(object sender, System.Windows.RoutedEventArgs e) { if (Directory.Exists(active.Location)) { var parent = Directory.GetParent(active.Location); if (parent != null) await Safe(() => NavigateAsync(parent.FullName, record: true)); } }
    private async void OnRefresh(object sender, System.Windows.RoutedEventArgs e) => await Safe(RefreshAsync);
    public Task RefreshAsync() => NavigateAsync(active.Location, active, record: false, activate: false);
    private async void OnChooseFolder(object sender, System.Windows.RoutedEventArgs e) { var path = Views.Dialogs.Folder(this, Directory.Exists(active.Location) ? active.Location : null); if (path != null) await Safe(() => NavigateAsync(path, record: true)); }
    /// <summary>
    /// Trims whitespace, then surrounding quotes, then expands environment variables, so a quoted
    /// "%USERPROFILE%\Desktop" becomes the expanded path. The box closes after the navigation
    /// finishes. Escape returns to the breadcrumb without navigating.
    /// </summary>
    private async void OnAddressKey(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; var value = Environment.ExpandEnvironmentVariables(AddressBox.Text.Trim().Trim('"')); await Safe(() => NavigateAsync(value, record: true)); AddressBox.Visibility = System.Windows.Visibility.Collapsed; BreadcrumbScroll.Visibility = System.Windows.Visibility.Visible; } else if (e.Key == System.Windows.Input.Key.Escape) { AddressBox.Visibility = System.Windows.Visibility.Collapsed; BreadcrumbScroll.Visibility = System.Windows.Visibility.Visible; active.Focus(); e.Handled = true; } }
    private async void OnSearchKey(object sender, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await Safe(SearchAsync); } else if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; await Safe(() => ClearSearchAsync()); } }
    private async void OnSearch(object sender, System.Windows.RoutedEventArgs e) => await Safe(SearchAsync);
    /// <summary>
    /// Selection background highlights the button only while the preview is visible.
    /// </summary>
    private void UpdatePreviewButton(bool visible) { PreviewToggle.Content = visible ? "\uE89F" : "\uE8A1"; var label = visible ? "미리보기 닫기" : "미리보기 열기"; PreviewToggle.ToolTip = label + " (Alt+P)"; System.Windows.Automation.AutomationProperties.SetName(PreviewToggle, label); if (visible) PreviewToggle.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ExplorerSelection"); else PreviewToggle.ClearValue(System.Windows.Controls.Control.BackgroundProperty); }
    private void OnPreviewToggle(object sender, System.Windows.RoutedEventArgs e) => SetPreview(!services.Settings.PreviewVisible);
    internal System.Windows.Controls.ContextMenu? LastCommandMenu { get; private set; }
    /// <summary>
    /// Builds a new menu on each call and keeps it in LastCommandMenu. A Button sender also gets it
    /// as its ContextMenu. The checked flag sets both IsCheckable and IsChecked, so only checked
    /// entries show as checkable. Only exceptions thrown synchronously by an action reach Notify.
    /// The menu opens below the sender, or below the window when the sender is not a UIElement.
    /// </summary>
    private void Menu(object sender, IEnumerable<(string Text, Action Action, bool Checked)> items)
    {
        var menu = AIExplorer.Views.PopupPresentation.CreateMenu(); LastCommandMenu = menu;
        if (sender is System.Windows.Controls.Button b) { b.ContextMenu = menu; }
        foreach (var (text, action, check) in items)
        {
            if (text == "-") menu.Items.Add(new System.Windows.Controls.Separator());
            else { var item = new System.Windows.Controls.MenuItem { Header = text, IsCheckable = check, IsChecked = check }; item.Click += (_, _) => { try { action(); } catch (Exception ex) { Notify(ex.Message); } }; menu.Items.Add(item); }
        }
        menu.PlacementTarget = sender as System.Windows.UIElement ?? this; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true;
    }
    private void OnNewMenu(object sender, System.Windows.RoutedEventArgs e) => Menu(sender, new (string, Action, bool)[] { ("폴더", () => Safe(() => CreateAsync(true)), false), ("메모장 새로 만들기", () => Safe(CreateNoteAsync), false), ("바로가기 만들기", () => Safe(CreateShortcutAsync), false), ("내 할 일 카드", () => Safe(OpenNewTodoAsync), false) });
    private async Task CreateAsync(bool folder)
    {
        // If the active location is not a directory, the user must first pick a folder. Cancelling
        // that choice aborts.
        if (!Directory.Exists(active.Location)) { var root = Views.Dialogs.Folder(this); if (root != null) await NavigateAsync(root, record: true); else return; }
        var name = Views.Dialogs.Prompt(this, folder ? "새 폴더" : "새 파일", "이름", folder ? "새 폴더" : "새 텍스트 문서.txt");
        if (name == null) return;
        // Refreshes the pane before selecting the returned path, so the new item is listed.
        var path = services.Files.Create(active.Location, name, folder); await RefreshAsync(); active.Select(path);
    }
    /// <summary>
    /// Sort key and direction belong to the active pane and are saved with SaveView. Latest-first
    /// is a global setting, saved and applied to both panes.
    /// </summary>
    private void OnSortMenu(object sender, System.Windows.RoutedEventArgs e)
    {
        var items = new List<(string, Action, bool)>();
        // The foreach deconstruction gives each lambda its own key, and an entry is checked when
        // it matches the pane's current sort.
        foreach (var (text, key) in new[]{("이름","Name"),("수정한 날짜","ModifiedUtc"),("유형","TypeText"),("크기","Size")})
            items.Add((text, () => { active.Options.Sort = key; active.ApplyView(); SaveView(active); }, active.Options.Sort == key));
        items.Add(("-", () => { }, false));
        items.Add(("내림차순", () => { active.Options.Descending = !active.Options.Descending; active.ApplyView(); SaveView(active); }, active.Options.Descending));
        items.Add(("최신 버전 우선", () => { services.Settings.LatestFirst = !services.Settings.LatestFirst; services.Store.Set("settings", services.Settings); LeftPane.LatestFirst = RightPane.LatestFirst = services.Settings.LatestFirst; LeftPane.ApplyView(); RightPane.ApplyView(); }, services.Settings.LatestFirst));
        Menu(sender, items);
    }
    internal void SetLargeIcons(bool value) { active.Options.LargeIcons = value; active.ApplyView(); SaveView(active); }
    /// <summary>
    /// The two layout entries are checked exclusively by LargeIcons. The hidden-items toggle saves
    /// the setting and refreshes only the active pane. The chosen theme id is saved through
    /// SaveSettings.
    /// </summary>
    private void OnViewMenu(object sender, System.Windows.RoutedEventArgs e) => Menu(sender, new (string, Action, bool)[] { ("자세히", () => SetLargeIcons(false), !active.Options.LargeIcons), ("큰 아이콘", () => SetLargeIcons(true), active.Options.LargeIcons), ("파일 정리...", () => Safe(() => ShowFileCleanupAsync()), false), ("미리보기 창", () => SetPreview(!services.Settings.PreviewVisible), services.Settings.PreviewVisible), ("좌우 폴더 보기", () => SetSplit(!session.Split), session.Split), ("배경색 선택", () => AIExplorer.Views.ExplorerTheme.Choose(this, services.Settings.Theme, id => { services.Settings.Theme = id; services.SaveSettings(services.Settings); }), false), ("숨김 항목", () => { services.Settings.ShowHidden = !services.Settings.ShowHidden; services.Store.Set("settings", services.Settings); Safe(RefreshAsync); }, services.Settings.ShowHidden) });
}
