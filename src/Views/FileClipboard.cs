/*
 * Reads and writes file lists on the Windows clipboard in the form Windows Explorer uses: the
 * file-drop list plus a "Preferred DropEffect" stream whose 4-byte integer is 2 for a cut and 5
 * for a copy. A write retries briefly while another program holds the clipboard, and is skipped
 * when the caller's current check no longer holds.
 */
using System.Windows;
using AIExplorer.Interop;

namespace AIExplorer.Views;

public static class FileClipboard
{
    public static (string[] Paths, bool Cut) Read()
    {
        var data = Clipboard.GetDataObject();
        if (data?.GetData(DataFormats.FileDrop) is not string[] paths) return ([], false);
        var cut = data.GetData("Preferred DropEffect") is MemoryStream effect && effect.Length >= 4
            && (new BinaryReader(effect).ReadInt32() & 2) != 0;
        return (paths, cut);
    }

    public static Task WriteAsync(IReadOnlyList<string> paths, bool cut, Func<bool>? current)
    {
        var data = new DataObject();
        data.SetData(DataFormats.FileDrop, paths.ToArray());
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
        return ShellInterop.RetryClipboardAsync(() => { if (current?.Invoke() != false) Clipboard.SetDataObject(data, true); });
    }
}
