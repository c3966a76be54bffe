/*
 * Fills the tile images of the icon view. A tile first shows the entry's icon; the shell thumbnail
 * is then made off the UI thread, a few at a time, and kept on the entry as LargeImage so a tile
 * that is realized again shows it at once. A result arrives only if the image still shows the
 * same entry, since the tile panel reuses images while scrolling. A file the shell cannot preview
 * keeps its icon.
 */
using System.Windows.Controls;
using AIExplorer.Core;
using AIExplorer.Interop;

namespace AIExplorer.Views;

public static class ThumbnailLoader
{
    const int Size = 96;
    static readonly SemaphoreSlim slots = new(3);

    public static async Task LoadAsync(Image image, FileEntry entry)
    {
        if (entry.LargeImage != null) { image.Source = entry.LargeImage; return; }
        image.Source = entry.Icon ??= ShellInterop.Icon(entry.Path, entry.IsDirectory);
        // Reading a preview would download a cloud placeholder, so those keep their icon.
        if (entry.IsOnlineOnly) { entry.LargeImage = entry.Icon; return; }
        await slots.WaitAsync();
        try
        {
            if (image.DataContext != entry || entry.LargeImage != null) return;
            try { entry.LargeImage = await Task.Run(() => ShellInterop.Thumbnail(entry.Path, Size)); }
            catch { entry.LargeImage = entry.Icon; }
        }
        finally { slots.Release(); }
        if (image.DataContext == entry) image.Source = entry.LargeImage;
    }

    public static void Unload(Image image) => image.Source = null;
}
