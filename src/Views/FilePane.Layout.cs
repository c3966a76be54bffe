/*
 * Builds the pane: the split-view heading with its address bar, folder and close buttons, then one
 * surface that stacks the detail grid, the icon tiles and the box-selection canvas. The grid's
 * first column shows the icon and name and is the only editable one, for renaming; columns 1 to 5
 * are the folder details and 6 to 8 the search details, in the order UpdateResultColumns expects.
 * The tiles are laid out by VirtualizingTilePanel and get their thumbnails from ThumbnailLoader.
 */
namespace AIExplorer.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Rectangle = System.Windows.Shapes.Rectangle;
using AIExplorer.Core;

public sealed partial class FilePane
{
    /// <summary>
    /// The pane as the content host the window checks: its Content is the pane's layout.
    /// </summary>
    public ContentControl Panel => this;

    public FilePane()
    {
        GridView = new DataGrid
        {
            ItemsSource = Entries, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserReorderColumns = false, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.None,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), EnableRowVirtualization = true
        };
        GridView.Columns.Add(new NameColumn());
        AddColumn("수정한 날짜", nameof(FileEntry.DateText), nameof(FileEntry.ModifiedUtc), 145);
        AddColumn("유형", nameof(FileEntry.TypeText), nameof(FileEntry.TypeText), 120);
        AddColumn("크기", nameof(FileEntry.SizeText), nameof(FileEntry.Size), 90);
        AddColumn("태그", nameof(FileEntry.TagsText), nameof(FileEntry.TagsText), 160);
        AddColumn("버전", nameof(FileEntry.VersionText), nameof(FileEntry.VersionText), 110);
        AddColumn("위치", "Hit.Label", "MatchLocation", 85);
        AddColumn("일치 내용", nameof(FileEntry.Snippet), "Snippet", 320);
        AddColumn("종류", nameof(FileEntry.TypeText), "MatchKind", 100);
        foreach (var column in GridView.Columns.Where(IsSearchDetail)) column.Visibility = Visibility.Collapsed;

        IconView = new ListBox
        {
            ItemsSource = Entries, SelectionMode = SelectionMode.Extended, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Visibility = Visibility.Collapsed,
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingTilePanel))),
            ItemTemplate = TileTemplate()
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(IconView, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(IconView, true);

        AddressBar = new PanelAddressBar();
        AddressBar.PathRequested += OnPathRequested;
        var bar = new DockPanel();
        var close = HeadingButton("\uE711", "패널 닫기", OnCloseRequested);
        var choose = HeadingButton("\uE8DA", "폴더 선택", OnChooseFolder);
        DockPanel.SetDock(close, Dock.Right); DockPanel.SetDock(choose, Dock.Right);
        bar.Children.Add(close); bar.Children.Add(choose); bar.Children.Add(AddressBar);
        heading = new Border { Child = bar, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(2), Visibility = Visibility.Collapsed };
        heading.SetResourceReference(Border.BackgroundProperty, "ExplorerSurface");
        heading.SetResourceReference(Border.BorderBrushProperty, "ExplorerBorder");
        heading.PreviewMouseLeftButtonDown += (_, _) => OnActivated();

        selectionCanvas = new Canvas { IsHitTestVisible = false };
        selectionBox = new Rectangle { Visibility = Visibility.Collapsed, StrokeThickness = 1, Opacity = .6 };
        selectionBox.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "ExplorerAccent");
        selectionBox.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "ExplorerSelection");
        selectionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        surface211 = new Grid();
        surface211.Children.Add(GridView);
        surface211.Children.Add(IconView);
        root = new DockPanel();
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        root.Children.Add(surface211);
        Content = root;

        GridView.SelectionChanged += OnGridSelectionChanged;
        IconView.SelectionChanged += OnIconSelectionChanged;
        GridView.GotKeyboardFocus += OnGridFocused;
        IconView.GotKeyboardFocus += OnIconFocused;
        GridView.MouseDoubleClick += OnGridDoubleClick;
        IconView.MouseDoubleClick += OnIconDoubleClick;
        GridView.Sorting += OnSorting;
        GridView.PreviewMouseRightButtonDown += OnGridRightButtonDown;
        GridView.ContextMenuOpening += OnContext;
        IconView.ContextMenuOpening += OnContext;
        GridView.CellEditEnding += OnRenameCellEditEnding;
        AllowDrop = true;
        ApplyNativeStyles();
        ConfigureTileStyle();
        ConfigureColumns();
        ConfigureDragDrop();
        ConfigureRenameDelay();
        ConfigureRegion();
    }

    public void AppendSearchResult(FileEntry entry) => AppendSearchResults([entry]);

    static Button HeadingButton(string glyph, string tip, Action click)
    {
        var button = new Button
        {
            Content = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12, Width = 30, MinHeight = 28,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = tip
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The icon and name, dimmed while the entry is cut. Editing swaps the name for the rename
    /// box. The grid coerces a one-way column to read-only, so the binding is two-way but updates
    /// only on an explicit call, which nothing makes: only FinishRename reads what was typed.
    /// </summary>
    sealed class NameColumn : DataGridTextColumn
    {
        public NameColumn()
        {
            Header = "이름"; SortMemberPath = nameof(FileEntry.Name); Width = DefaultNameColumnMinimum; MinWidth = DefaultNameColumnMinimum;
            Binding = new Binding(nameof(FileEntry.Name)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit };
            var text = new Style(typeof(TextBlock));
            text.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            text.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            ElementStyle = text;
        }
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) => WithIcon(base.GenerateElement(cell, dataItem));
        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => WithIcon(base.GenerateEditingElement(cell, dataItem));
        static DockPanel WithIcon(FrameworkElement name)
        {
            var icon = new Image { Width = 16, Height = 16, Margin = new Thickness(4, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            icon.SetBinding(Image.SourceProperty, nameof(FileEntry.Icon));
            var style = new Style(typeof(DockPanel));
            var cut = new DataTrigger { Binding = new Binding(nameof(FileEntry.IsCut211)), Value = true };
            cut.Setters.Add(new Setter(OpacityProperty, .5));
            style.Triggers.Add(cut);
            var panel = new DockPanel { Style = style, LastChildFill = true };
            panel.SetBinding(ToolTipProperty, nameof(FileEntry.Path));
            DockPanel.SetDock(icon, Dock.Left);
            panel.Children.Add(icon);
            panel.Children.Add(name);
            return panel;
        }
    }

    /// <summary>
    /// A tile is the entry's thumbnail over its name, sized to the panel's 132 by 128 cell.
    /// </summary>
    DataTemplate TileTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel)) { Name = "Tile" };
        panel.SetValue(WidthProperty, 120.0);
        panel.SetBinding(ToolTipProperty, new Binding(nameof(FileEntry.Path)));
        var image = new FrameworkElementFactory(typeof(Image));
        image.SetValue(WidthProperty, 64.0); image.SetValue(HeightProperty, 64.0);
        image.SetValue(MarginProperty, new Thickness(0, 8, 0, 6));
        image.SetValue(Image.StretchProperty, Stretch.Uniform);
        image.AddHandler(LoadedEvent, new RoutedEventHandler(OnRenderImage));
        image.AddHandler(UnloadedEvent, new RoutedEventHandler(OnUnloadImage));
        panel.AppendChild(image);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(FileEntry.Name)));
        name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        name.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        name.SetValue(MaxHeightProperty, 34.0);
        panel.AppendChild(name);
        var template = new DataTemplate { VisualTree = panel };
        var cut = new DataTrigger { Binding = new Binding(nameof(FileEntry.IsCut211)), Value = true };
        cut.Setters.Add(new Setter(OpacityProperty, .5, "Tile"));
        template.Triggers.Add(cut);
        return template;
    }
}
