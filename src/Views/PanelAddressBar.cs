/*
 * The address line of one pane in the split view: a button that lists the folder levels of the
 * current location and an input that shows the location and takes a typed path. Paths show in
 * full and the app's own places by their names. Enter or a picked level asks the pane to go there
 * through PathRequested; Escape puts the current location back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIExplorer.Views;

public sealed class PanelAddressBar : UserControl
{
    readonly Button levels;
    string location = "";
    public TextBox Input { get; }
    public event Action<string>? PathRequested;

    public PanelAddressBar()
    {
        Input = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 28, Padding = new Thickness(6, 2, 6, 2), BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
        Input.SetResourceReference(ForegroundProperty, "ExplorerText");
        levels = new Button
        {
            Content = "\uE70D", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 10,
            Width = 26, MinHeight = 28, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = "폴더 단계"
        };
        levels.Click += (_, _) => { var menu = BuildLevels(); menu.PlacementTarget = levels; menu.IsOpen = true; };
        Input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Submit(); }
            else if (e.Key == Key.Escape) { e.Handled = true; Location = location; Input.SelectAll(); }
        };
        var panel = new DockPanel();
        DockPanel.SetDock(levels, Dock.Left);
        panel.Children.Add(levels);
        panel.Children.Add(Input);
        Content = panel;
    }

    public string Location
    {
        get => location;
        set
        {
            location = value;
            Input.Text = Path.IsPathRooted(value) ? value : value switch
            {
                "todo" => "내 할 일", "home" => "홈", "favorites" => "즐겨찾기", "recent" => "최근 항목", "computer" => "내 PC",
                _ => value.StartsWith("tag:", StringComparison.Ordinal) ? "태그 · " + value[4..] : value
            };
        }
    }

    public void FocusAddress()
    {
        Input.Focus();
        Input.SelectAll();
    }

    public void Submit()
    {
        var text = Input.Text.Trim();
        if (text.Length > 0) PathRequested?.Invoke(text);
    }

    /// <summary>
    /// One item per level from the drive root down to the location itself, each tagged with its
    /// path; a place that is not a folder gets the single item for itself.
    /// </summary>
    public ContextMenu BuildLevels()
    {
        var menu = PopupPresentation.CreateMenu();
        var paths = new List<string>();
        if (Path.IsPathRooted(location))
            for (var path = location; !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path)) paths.Insert(0, path);
        else paths.Add(location);
        foreach (var path in paths)
        {
            var name = Path.IsPathRooted(path) ? Path.GetFileName(path) is { Length: > 0 } leaf ? leaf : path.TrimEnd('\\') : Input.Text;
            var item = new MenuItem { Header = name, Tag = path, FontWeight = path == location ? FontWeights.SemiBold : FontWeights.Normal };
            PopupPresentation.Decorate(item, "folder");
            item.Click += (_, e) => { e.Handled = true; menu.IsOpen = false; PathRequested?.Invoke(path); };
            menu.Items.Add(item);
        }
        return menu;
    }
}
