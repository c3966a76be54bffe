/*
 * Holds six fixed colour palettes and publishes the chosen one as frozen brushes in the
 * application's resources, so anything that looks up those keys picks up the scheme. Apply
 * resolves an id, records it as CurrentId and overwrites every key. Choose only shows a picker
 * dialog and passes the clicked palette's id to a caller-supplied callback, leaving it to the
 * caller whether Apply runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIExplorer.Views;
/// <summary>
/// Each colour is a hex string that ColorConverter parses only when Apply or Choose uses it, so a
/// malformed value throws at that point.
/// </summary>
public sealed record ExplorerPalette(
    string Id,
    string Name,
    string Background,
    string Surface,
    string Border,
    string Hover,
    string Selection,
    string Accent);
public static class ExplorerTheme
{
    public static bool Dark => false;
    public static IReadOnlyList<ExplorerPalette> Palettes { get; } =
    [
        new("mint", "연한 민트", "#E8F6EF", "#F5FCF8", "#C9E4D6", "#DFF2E8", "#B7E3CD", "#368061"),
        new("sky", "하늘색", "#EAF3FD", "#F7FBFF", "#CCDFF2", "#E0EEFC", "#BEDAF6", "#426E9A"),
        new("lavender", "라벤더", "#F0ECF9", "#FBF9FE", "#DCD2ED", "#E9E2F6", "#D4C4ED", "#796391"),
        new("cream", "크림", "#F8F3E5", "#FEFCF5", "#E7DDC2", "#F3EBCF", "#E9DCA9", "#8C793D"),
        new("peach", "살구", "#FCEFE7", "#FFFAF6", "#F0D7C7", "#F9E3D5", "#F0C9B1", "#A27458"),
        new("gray", "연회색", "#F0F2F4", "#FBFCFD", "#D9DEE3", "#E9EDF0", "#D1DCE4", "#617A8C")
    ];
    public static string CurrentId { get; private set; } = "mint";

    public static void Apply(string? id = null)
    {
        // A null id reapplies CurrentId. An id that matches no palette falls back to the first
        // entry, so Apply("x") selects mint and sets CurrentId to "mint".
        var palette = Palettes.FirstOrDefault(p => p.Id == (id ?? CurrentId)) ?? Palettes[0];
        CurrentId = palette.Id;
        FunctionIconPalette.Apply();
        var resources = System.Windows.Application.Current.Resources;
        void Set(string key, string value)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
            brush.Freeze();
            resources[key] = brush;
        }
        Set("ExplorerBackground", palette.Background);
        Set("ExplorerSurface", palette.Surface);
        Set("ExplorerBorder", palette.Border);
        Set("ExplorerHover", palette.Hover);
        Set("ExplorerSelection", palette.Selection);
        // The text, muted, error and address colours are the same for every palette; only the
        // other six keys vary.
        Set("ExplorerText", "#253C33");
        Set("ExplorerMuted", "#62766C");
        Set("ExplorerError", "#A52132");
        Set("ExplorerAddress", "#FFFFFF");
        Set("ExplorerAccent", palette.Accent);
    }

    public static void Choose(Window owner, string current, System.Action<string> apply)
    {
        var root = new DockPanel { Margin = new Thickness(20) };
        var title = new TextBlock { Text = "탐색기 배경색", FontSize = 17d, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 17) };
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        // Two columns by three rows gives exactly one cell for each of the six palettes.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Rows = 3 };
        root.Children.Add(grid);
        // The dialog is created before the buttons so each click handler can capture it and close
        // it.
        var dialog = Dialogs.Create(owner, "배경색 선택", root, 460d, 390d);
        foreach (var palette in Palettes)
        {
            var swatch = new StackPanel { Margin = new Thickness(3) };
            swatch.Children.Add(new Border
            {
                Height = 42d,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(palette.Background)),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(palette.Border)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 7)
            });
            swatch.Children.Add(new TextBlock
            {
                Text = palette.Name + (palette.Id == current ? "  ✓" : ""),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var choice = new Button
            {
                Content = swatch,
                Margin = new Thickness(5),
                Padding = new Thickness(10),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                ToolTip = palette.Name
            };
            choice.Click += (_, _) => { apply(palette.Id); dialog.Close(); };
            grid.Children.Add(choice);
        }
        // Blocks until the dialog closes; closing it without clicking a swatch never invokes the
        // callback.
        dialog.ShowDialog();
    }
}
