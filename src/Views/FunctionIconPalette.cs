/*
 * Gives each toolbar function group its own icon colour: files, clipboard, delete, organize, tags,
 * view, search, capture and settings. Apply publishes them as frozen Icon* brushes in the
 * application's resources, each hue mixed a fifth of the way toward the current palette's accent
 * so the icons follow the theme, and empties the icon cache so later icons use them. Brush maps an
 * icon kind to its group's brush.
 */
using System.Windows;
using System.Windows.Media;

namespace AIExplorer.Views;

public static class FunctionIconPalette
{
    static readonly (string Key, string Color)[] groups =
    [
        ("IconFile", "#2E6DB4"), ("IconClipboard", "#13857D"), ("IconDelete", "#C23B3B"),
        ("IconOrganize", "#B26F12"), ("IconTag", "#8A4DB5"), ("IconView", "#3B8A47"),
        ("IconSearch", "#4652B8"), ("IconCapture", "#C03C7E"), ("IconSettings", "#56687A")
    ];

    public static void Apply()
    {
        var accent = (Color)ColorConverter.ConvertFromString(ExplorerTheme.Palettes.First(p => p.Id == ExplorerTheme.CurrentId).Accent);
        foreach (var (key, value) in groups)
        {
            var color = (Color)ColorConverter.ConvertFromString(value);
            var brush = new SolidColorBrush(Color.FromRgb((byte)(color.R + (accent.R - color.R) / 5), (byte)(color.G + (accent.G - color.G) / 5), (byte)(color.B + (accent.B - color.B) / 5)));
            brush.Freeze();
            Application.Current.Resources[key] = brush;
        }
        ToolbarIconFactory.Invalidate029();
    }

    /// <summary>
    /// Kinds are the normalized keys of ToolbarIconFactory; any kind not listed takes the settings
    /// colour.
    /// </summary>
    public static Brush Brush(string kind) => (Brush)Application.Current.Resources[kind switch
    {
        "home" or "folder" or "new" or "new-window" or "open" or "openwith" or "reveal" or "copypath" or "document" or "summary" or "workspace" or "workspace-save" => "IconFile",
        "cut" or "copy" or "paste" or "copy-across" or "move-across" => "IconClipboard",
        "delete" or "recycle-bin" => "IconDelete",
        "rename" or "compress" or "extract" or "cleanup" or "backup" or "restore" or "undo" or "swap" or "tasks" or "moa" or "ai-work" => "IconOrganize",
        "tag" or "favorite" or "pin" => "IconTag",
        "details" or "tiles" or "preview" or "split" or "hidden" or "columns-reset" or "select-all" or "back" or "forward" or "up" or "refresh" or "plus" => "IconView",
        "search" or "filter" or "index" or "qa" => "IconSearch",
        "capture" or "image-edit" => "IconCapture",
        _ => "IconSettings",
    }];
}
