/*
 * Gives every pop-up menu and tooltip one compact style. Initialize registers class-wide Opened
 * handlers, so each ContextMenu or ToolTip gets the shared font at size 12 every time it opens.
 * For menus, those handlers also space separators and pass items to Decorate. Decorate applies the
 * compact template and a fixed 28-pixel height, then recurses into submenus.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIExplorer.Views;

public static class PopupPresentation
{
    public static readonly FontFamily TextFont = new("Segoe UI, Malgun Gothic");
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static ContextMenu CreateMenu() => new() { FontFamily = TextFont, FontSize = 12 };

    public static void Initialize()
    {
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler((sender, _) =>
        {
            // SetCurrentValue overrides the shown value without replacing any binding or style set
            // on the menu.
            var menu = (ContextMenu)sender; menu.SetCurrentValue(Control.FontFamilyProperty, TextFont); menu.SetCurrentValue(Control.FontSizeProperty, 12.0);
            foreach (var separator in menu.Items.OfType<Separator>()) separator.Margin = new Thickness(7, 3, 7, 3);
            // Each header's text becomes its icon key, so a null header yields an empty key.
            foreach (var item in menu.Items.OfType<MenuItem>()) Decorate(item, item.Header?.ToString() ?? "");
        }));
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent, new RoutedEventHandler((sender, _) =>
        {
            var tip = (ToolTip)sender; tip.SetCurrentValue(Control.FontFamilyProperty, TextFont); tip.SetCurrentValue(Control.FontSizeProperty, 12.0);
        }));
    }

    public static void Decorate(MenuItem item, string key)
    {
        item.FontFamily = TextFont; item.Template = (ControlTemplate)Application.Current.Resources["CompactMenuItemTemplate"];
        item.FontSize = 12; item.Padding = new Thickness(7, 3, 7, 3); item.MinHeight = 28; item.Height = 28; item.Margin = new Thickness(0);
        // Checkable items never receive an added or replaced icon.
        if (!item.IsCheckable)
        {
            if (item.Icon is null)
            {
                item.Icon = Icon(key);
            }
            else if (item.Icon is Image image && ToolbarIconFactory.Owns029(image))
            {
                // Factory-made images are rebuilt at the compact size, keyed by their string Tag
                // when present.
                item.Icon = Icon((image.Tag as string) ?? key);
            }
        }
        foreach (var child in item.Items.OfType<MenuItem>()) Decorate(child, child.Header?.ToString() ?? "");
    }

    /// <summary>
    /// Adds a decorated item whose icon follows its title; a click closes the menu and runs click.
    /// </summary>
    public static void Add(ContextMenu menu, string title, bool enabled, Action click)
    {
        var item = new MenuItem { Header = title, IsEnabled = enabled };
        Decorate(item, title);
        item.Click += (_, e) => { e.Handled = true; menu.IsOpen = false; click(); };
        menu.Items.Add(item);
    }

    public static FrameworkElement Icon(string key)
    {
        // The cast relies on Create returning a FrameworkElement.
        var icon = (FrameworkElement)ToolbarIconFactory.Create(key);
        icon.Width = 17;
        icon.Height = 17;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        return icon;
    }

    public static Image SnippingIcon() => ToolbarIconFactory.Create("capture");
}
