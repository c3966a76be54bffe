/*
 * Shows saved workspace presets from WorkspaceService as a searchable card list, and lets the user
 * open, rename or delete one, copy its full paths, or save the current layout. Reload reads
 * service.List() into Row wrappers kept in rows. Filter narrows those rows by the search text,
 * rebinds the list, restores the selection by Id and refreshes the count and empty-state text.
 * UpdateSelection then enables the buttons and fills the path box. Every change goes through the
 * service and is followed by Reload. Open sets SelectedWorkspace just before closing, so callers
 * read it after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;

namespace AIExplorer.Views
{
    public sealed class WorkspacePickerWindow : Window
    {
        public TextBox SearchBox { get; }
        public ListBox WorkspaceList { get; }
        public Button OpenButton { get; }
        public Button RenameButton { get; }
        public Button DeleteButton { get; }
        /// <summary>
        /// Assigned only by Open, with a freshly listed copy of the chosen preset, immediately
        /// before Close.
        /// </summary>
        public WorkspacePreset SelectedWorkspace { get; private set; }
        /// <summary>
        /// Created only when the constructor receives a saveCurrent callback; otherwise it stays
        /// null and no save button appears.
        /// </summary>
        public Button? SaveCurrentButton { get; private set; }
        /// <summary>
        /// Null whenever nothing is selected, including when the filter leaves the list empty.
        /// </summary>
        public WorkspacePreset? CurrentSelection => (WorkspaceList.SelectedItem as Row)?.Preset;
        internal Expander Details028 => details;
        internal TextBox Paths028 => paths;

        private readonly WorkspaceService service;
        /// <summary>
        /// Written by Filter: the total count when there is no search, otherwise "shown of total".
        /// </summary>
        private readonly TextBlock count = new();
        /// <summary>
        /// Sits in the same grid cell as the list as an overlay; hit testing is off so clicks still
        /// reach the list. Filter picks its text and visibility.
        /// </summary>
        private readonly TextBlock empty = new()
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(28),
            IsHitTestVisible = false
        };
        /// <summary>
        /// Placeholder drawn over SearchBox in the same grid cell; Filter hides it once any text is
        /// typed.
        /// </summary>
        private readonly TextBlock searchHint = new()
        {
            Text = "이름 또는 폴더 이름으로 찾기",
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        /// <summary>
        /// Read-only full-path text rebuilt by UpdateSelection; the copy button copies exactly this
        /// text.
        /// </summary>
        private readonly TextBox paths = new()
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 52,
            Padding = new Thickness(9),
            Margin = new Thickness(0, 8, 0, 8)
        };
        private readonly Expander details = new() { Header = "폴더 위치 보기 · 전체 경로", IsExpanded = false, Margin = new Thickness(0, 10, 0, 0) };
        private readonly Button copyPath;
        /// <summary>
        /// The complete unfiltered result of the last Reload; Filter reads it but never changes it.
        /// </summary>
        private List<Row> rows = [];
        /// <summary>
        /// True after service.List() threw, so the empty overlay reports a load failure instead of
        /// "nothing saved".
        /// </summary>
        private bool failed;
        /// <summary>
        /// Card container for each item with theme brushes bound as DynamicResource, so theme
        /// changes restyle live. The IsSelected trigger comes after IsMouseOver, so a selected card
        /// keeps the selection background while hovered.
        /// </summary>
        private const string ItemStyle = "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ListBoxItem\"><Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\"/><Setter Property=\"Padding\" Value=\"0\"/><Setter Property=\"Margin\" Value=\"0,3\"/><Setter Property=\"FocusVisualStyle\" Value=\"{x:Null}\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ListBoxItem\"><Border x:Name=\"Card\" CornerRadius=\"10\" Padding=\"13,12\" BorderThickness=\"1\" BorderBrush=\"{DynamicResource ExplorerBorder}\" Background=\"{DynamicResource ExplorerSurface}\"><ContentPresenter HorizontalAlignment=\"Stretch\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Card\" Property=\"Background\" Value=\"{DynamicResource ExplorerHover}\"/></Trigger><Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"Card\" Property=\"Background\" Value=\"{DynamicResource ExplorerSelection}\"/><Setter TargetName=\"Card\" Property=\"BorderBrush\" Value=\"{DynamicResource ExplorerAccent}\"/></Trigger><Trigger Property=\"IsKeyboardFocusWithin\" Value=\"True\"><Setter TargetName=\"Card\" Property=\"BorderBrush\" Value=\"{DynamicResource ExplorerAccent}\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
        /// <summary>
        /// Binds to Row's Icon, Name, Folders, Mode and Saved properties.
        /// </summary>
        private const string CardTemplate = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"32\"/><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions><Image Source=\"{Binding Icon}\" Width=\"22\" Height=\"22\" VerticalAlignment=\"Center\"/><StackPanel Grid.Column=\"1\" Margin=\"6,0,14,0\"><TextBlock Text=\"{Binding Name}\" FontSize=\"14\" FontWeight=\"SemiBold\" TextTrimming=\"CharacterEllipsis\"/><TextBlock Text=\"{Binding Folders}\" Margin=\"0,7,0,0\" Foreground=\"{DynamicResource ExplorerMuted}\" TextTrimming=\"CharacterEllipsis\"/></StackPanel><StackPanel Grid.Column=\"2\"><Border CornerRadius=\"6\" Padding=\"8,3\" Background=\"{DynamicResource ExplorerAddress}\" HorizontalAlignment=\"Right\"><TextBlock Text=\"{Binding Mode}\" FontSize=\"10\"/></Border><TextBlock Text=\"{Binding Saved}\" FontSize=\"10\" Margin=\"0,8,0,0\" Foreground=\"{DynamicResource ExplorerMuted}\" HorizontalAlignment=\"Right\"/></StackPanel></Grid></DataTemplate>";
        /// <summary>
        /// saveCurrent takes the chosen name and returns the stored preset; without it the window
        /// only manages existing presets.
        /// </summary>
        public WorkspacePickerWindow(Window owner, WorkspaceService service, Func<string,WorkspacePreset>? saveCurrent = null)
        {
            SearchBox = new() { Padding = new Thickness(11, 8, 11, 8), MinHeight = 38 };
            WorkspaceList = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            this.service = service;
            Owner = owner; Title = "작업환경 열기"; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            FontFamily = PopupPresentation.TextFont; FontSize = 12; SetResourceReference(BackgroundProperty, "ExplorerSurface"); SetResourceReference(ForegroundProperty, "ExplorerText");
            var work = SystemParameters.WorkArea;
            // Clamps the size to the work area minus a 32-pixel margin. For example, with a
            // 600-pixel-high work area: MaxHeight 568, MinHeight 520, Height 568. Math.Max keeps
            // the limits positive on very small screens.
            MaxWidth = Math.Max(1, work.Width - 32); MaxHeight = Math.Max(1, work.Height - 32);
            MinWidth = Math.Min(540, MaxWidth); MinHeight = Math.Min(520, MaxHeight);
            Width = Math.Min(760, MaxWidth); Height = Math.Min(650, MaxHeight);
            var root = new DockPanel { Margin = new Thickness(20) };
            Content = root;

            // A null prompt result means the user cancelled. The search is cleared so the new
            // entry cannot be filtered out, and Reload(saved.Id) then selects it.
            if (saveCurrent != null) SaveCurrentButton = Dialogs.Button("현재 작업환경 저장", () => { var name = Dialogs.Prompt(this, "작업환경 저장", "작업환경 이름", "작업환경 " + DateTime.Now.ToString("MM-dd HH:mm")); if(name == null) return; try { var saved = saveCurrent(name); SearchBox.Clear(); Reload(saved.Id); } catch(Exception error) { Failure(error); } });
            var outerHeader = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0,0,0,10) };
            outerHeader.SetResourceReference(Border.BackgroundProperty, "ExplorerHover");
            DockPanel.SetDock(outerHeader, Dock.Top); root.Children.Add(outerHeader);
            var header = new StackPanel(); outerHeader.Child = header;
            header.Children.Add(new TextBlock{Text = "저장한 작업환경", FontSize = 20, FontWeight = FontWeights.SemiBold});
            header.Children.Add(new TextBlock{Text = "하던 작업을 한 번에 다시 여세요.", Margin = new Thickness(0,5,0,6)});
            count.FontSize = 11; count.SetResourceReference(ForegroundProperty, "ExplorerMuted"); header.Children.Add(count);
            if(SaveCurrentButton != null) { SaveCurrentButton.HorizontalAlignment = HorizontalAlignment.Left; SaveCurrentButton.Margin = new Thickness(0,10,0,0); header.Children.Add(SaveCurrentButton); }
            var footer = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,14,0,0) };
            DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
            // cancel.IsCancel lets Esc close the window without setting SelectedWorkspace.
            RenameButton = Dialogs.Button("이름 변경", AskRename); DeleteButton = Dialogs.Button("삭제", AskDelete); var cancel = Dialogs.Button("취소", Close); cancel.IsCancel = true; OpenButton = Dialogs.Button("열기", Open, true);
            foreach(var button in new[] { RenameButton, DeleteButton, cancel, OpenButton }) { button.Margin = new Thickness(4,4,0,0); footer.Children.Add(button); }
            var pathStack = new StackPanel();
            pathStack.Children.Add(paths);
            // Clipboard.SetText throws COMException while another process holds the clipboard, so
            // a retry message is shown instead. Insert at index 0 puts this button first in the
            // footer.
            copyPath = Dialogs.Button("표시된 위치 복사", () => { try { Clipboard.SetText(paths.Text); } catch(COMException) { Dialogs.Message(this, "클립보드를 사용 중입니다. 잠시 후 다시 시도해 주세요.", "AI탐색기"); } }); copyPath.HorizontalAlignment = HorizontalAlignment.Right; footer.Children.Insert(0, copyPath);
            copyPath.Content = "위치 복사";
            copyPath.ToolTip = "선택한 작업환경의 전체 폴더 경로 복사";
            copyPath.Margin = new Thickness(4,4,0,0);
            details.Content = pathStack;
            // Added after the footer, so DockPanel stacks this expander just above it; the search
            // grid, added after the header, likewise sits below the header.
            DockPanel.SetDock(details, Dock.Bottom); root.Children.Add(details);
            var search = new Grid { Margin = new Thickness(0,0,0,12) };
            search.Children.Add(SearchBox); search.Children.Add(searchHint); DockPanel.SetDock(search, Dock.Top); root.Children.Add(search);
            searchHint.SetResourceReference(TextBlock.ForegroundProperty, "ExplorerMuted"); AutomationProperties.SetName(SearchBox, "저장한 작업환경 검색");
            // Added last without a dock, so it fills the remaining space. The list and the empty
            // overlay share one cell.
            var stack = new Grid(); stack.Children.Add(WorkspaceList); stack.Children.Add(empty); root.Children.Add(stack);
            empty.SetResourceReference(TextBlock.ForegroundProperty, "ExplorerMuted");
            // Recycling virtualization only takes effect together with CanContentScroll and a
            // VirtualizingStackPanel items panel, all set below.
            VirtualizingPanel.SetIsVirtualizing(WorkspaceList, true);
            VirtualizingPanel.SetVirtualizationMode(WorkspaceList, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(WorkspaceList, true);
            // With horizontal scrolling disabled, cards are constrained to the list width, so the
            // ellipsis trimming in CardTemplate can apply.
            ScrollViewer.SetHorizontalScrollBarVisibility(WorkspaceList, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(WorkspaceList, ScrollBarVisibility.Auto);
            WorkspaceList.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            WorkspaceList.ItemContainerStyle = (Style)XamlReader.Parse(ItemStyle);
            WorkspaceList.ItemTemplate = (DataTemplate)XamlReader.Parse(CardTemplate);
            // Each keystroke refilters while keeping the currently selected Id where it still
            // matches.
            SearchBox.TextChanged += (_,_) => Filter(); WorkspaceList.SelectionChanged += (_,_) => UpdateSelection();
            // Opens only when the double-click started inside an item container, so
            // double-clicking empty space or the scrollbar does nothing.
            WorkspaceList.MouseDoubleClick += (_,e) => { if(e.OriginalSource is DependencyObject source && WorkspaceList.ContainerFromElement(source) is ListBoxItem) Open(); };
            // Down in the search box moves focus into the list. F2 and Delete act on the selection
            // only when focus is outside any text box, so Delete still edits the search text.
            PreviewKeyDown += (_,e) => { if(e.Key == Key.Down && SearchBox.IsKeyboardFocusWithin) { WorkspaceList.Focus(); if(WorkspaceList.SelectedItem != null) WorkspaceList.ScrollIntoView(WorkspaceList.SelectedItem); e.Handled = true; return; } if(Keyboard.FocusedElement is not TextBoxBase) { if(e.Key == Key.F2) { e.Handled=true; AskRename(); } else if(e.Key == Key.Delete) { e.Handled=true; AskDelete(); } } };
            // The theme is applied on SourceInitialized because the native window handle exists
            // only from then on.
            SourceInitialized += (_,_) => ShellInterop.ApplyWindowTheme(this); Loaded += (_,_) => SearchBox.Focus();
            Reload();
        }
        /// <summary>
        /// A plain Reload() keeps the current selection's Id. Any exception from List() leaves an
        /// empty list flagged as failed, and Filter always runs afterwards.
        /// </summary>
        public void Reload(string? selectedId = null)
        {
            selectedId ??= CurrentSelection?.Id;
            try { rows = service.List().Select(p => new Row(p)).ToList(); failed = false; }
            catch { rows = []; failed = true; } Filter(selectedId);
        }
        private void Filter() => Filter(CurrentSelection?.Id);
        private void Filter(string? selectedId)
        {
            // A null separator array splits on any whitespace, so "proj  docs" gives two terms.
            var terms = SearchBox.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Every term must appear, ignoring case, somewhere in Row.Search: "proj docs" keeps
            // only rows containing both words.
            var filtered = rows.Where(r => terms.All(t => r.Search.Contains(t, StringComparison.OrdinalIgnoreCase))).ToArray();
            // Prefers the row with the requested Id, then the first row; with no matches the
            // selection becomes null.
            WorkspaceList.ItemsSource = filtered; WorkspaceList.SelectedItem = filtered.FirstOrDefault(r => r.Preset.Id == selectedId) ?? filtered.FirstOrDefault();
            searchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            count.Text = terms.Length == 0 ? $"저장한 작업환경 {rows.Count:N0}개" : $"{rows.Count:N0}개 중 {filtered.Length:N0}개 표시";
            // Priority is load failure, then no saved presets at all, then no search match.
            empty.Text = failed ? "목록을 불러오지 못했습니다.\n창을 닫고 다시 열어 주세요." : rows.Count == 0 ? "아직 저장한 작업환경이 없습니다.\n위의 현재 작업환경 저장을 눌러 저장하세요." : "검색 결과가 없습니다.\n다른 이름이나 폴더로 찾아보세요.";
            empty.Visibility = filtered.Length == 0 ? Visibility.Visible : Visibility.Collapsed; UpdateSelection();
        }
        private void UpdateSelection()
        {
            // All four actions share one enabled state. The expander is collapsed on every
            // selection change, so each workspace starts with its paths hidden.
            var selected = WorkspaceList.SelectedItem as Row; var ok = selected != null; OpenButton.IsEnabled = RenameButton.IsEnabled = DeleteButton.IsEnabled = copyPath.IsEnabled = ok; details.Visibility = ok ? Visibility.Visible : Visibility.Collapsed; details.IsExpanded = false;
            // A preset without a Layout is shown through an empty FolderSession rather than
            // failing.
            if(selected == null) { paths.Clear(); return; } var layout = selected.Preset.Layout ?? new FolderSession();
            // Split layouts get a labelled line per side; Right falls back to the left path when
            // the right one is blank.
            paths.Text = layout.Split ? "왼쪽: " + Full(layout.Path) + Environment.NewLine + "오른쪽: " + Full(Right(layout)) : Full(layout.Path);
        }
        /// <summary>
        /// Re-reads the list so the caller receives current data. If the preset vanished in the
        /// meantime, the window reloads and stays open instead of closing.
        /// </summary>
        private void Open() { var current = CurrentSelection; if(current == null) return; try { var latest = service.List().FirstOrDefault(p => p.Id == current.Id); if(latest == null) { Reload(); return; } SelectedWorkspace = latest; Close(); } catch(Exception error) { Failure(error); } }
        private void AskRename() { var current = CurrentSelection; if(current == null) return; var value = Dialogs.Prompt(this, "작업환경 이름 변경", "새 이름", current.Name); if(value == null) return;
            try { RenameSelected(value); } catch(Exception error) { Failure(error); } }
        /// <summary>
        /// Exceptions from the service propagate to the caller; AskRename wraps them. The renamed
        /// row stays selected unless the new name no longer matches the search.
        /// </summary>
        public void RenameSelected(string name) { var current = CurrentSelection; if(current == null) return; service.Rename(current.Id, name); Reload(current.Id); }
        private void AskDelete() { var current = CurrentSelection; if(current == null || !Dialogs.Confirm(this, "작업환경 삭제", $"‘{current.Name}’ 저장 항목을 삭제할까요?\n실제 폴더와 파일은 유지됩니다.")) return;
            try { DeleteSelected(); } catch(Exception error) { Failure(error); } }
        /// <summary>
        /// Reload() asks for the deleted Id, which is no longer listed, so the first remaining
        /// filtered row becomes selected.
        /// </summary>
        public void DeleteSelected() { var current = CurrentSelection; if(current == null) return; service.Delete(current.Id); Reload(); }
        /// <summary>
        /// ArgumentException messages are shown verbatim; any other error gets a generic retry
        /// message.
        /// </summary>
        private void Failure(Exception error) => Dialogs.Message(this, error is ArgumentException ? error.Message : "작업환경 정보를 변경하지 못했습니다. 잠시 후 다시 시도해 주세요.", "AI탐색기");
        private static string Right(FolderSession layout) => !string.IsNullOrWhiteSpace(layout.RightPath) ? layout.RightPath : layout.Path;
        private static string Full(string? path) => path == "todo" ? "내 할 일" : path == "home" ? "홈" : path == "favorites" ? "즐겨찾기" : path == "recent" ? "최근 항목" : path == "computer" ? "내 PC" : string.IsNullOrWhiteSpace(path) ? "위치 없음" : path.StartsWith("tag:", StringComparison.Ordinal) ? "태그: " + path[4..] : path;
        /// <summary>
        /// Labels from Full are returned as they are. Other paths lose trailing separators and keep
        /// their last segment: "D:\Work\Proj\" gives "Proj", and "C:\" becomes "C:" plus the drive
        /// suffix.
        /// </summary>
        private static string Short(string? path) { var value = Full(path); if(value != path || string.IsNullOrWhiteSpace(path)) return value; var clean = path.TrimEnd('\\','/'); if(clean.Length == 2 && clean[1] == ':') return clean + " 드라이브"; var slash = clean.LastIndexOfAny(['\\','/']); return slash >= 0 ? clean[(slash+1)..] : clean; }
        /// <summary>
        /// Display wrapper bound by CardTemplate; every property is computed on each read from
        /// Preset.
        /// </summary>
        private sealed class Row(WorkspacePreset value)
        {
            public WorkspacePreset Preset { get; } = value;
            private FolderSession Layout => Preset.Layout ?? new FolderSession();
            public string Name => string.IsNullOrWhiteSpace(Preset.Name) ? "이름 없는 작업환경" : Preset.Name;
            public string Mode => Layout.Split ? "좌우 폴더" : "한 폴더";
            public string Folders => Layout.Split ? Short(Layout.Path) + "  ↔  " + Short(Right(Layout)) : Short(Layout.Path);
            /// <summary>
            /// A default SavedUtc is treated as "never saved" and shown as a fixed label; otherwise
            /// it is converted to local time.
            /// </summary>
            public string Saved => Preset.SavedUtc == default ? "저장 날짜 없음" : Preset.SavedUtc.ToLocalTime().ToString("yyyy.MM.dd HH:mm");
            /// <summary>
            /// Combines the short folder names with the raw full paths, so a search can match
            /// either.
            /// </summary>
            public string Search => Name + " " + Mode + " " + Folders + " " + Layout.Path + " " + (Layout.RightPath ?? "");
            /// <summary>
            /// Builds a new image from ToolbarIconFactory each time the binding reads it.
            /// </summary>
            public ImageSource Icon => ToolbarIconFactory.Create(Layout.Split ? "split" : "workspace").Source;
        }
    }
}
