/*
 * Caches the file paths and the cut flag read through FileClipboard, normalized, and raises
 * Changed only when either one differs. Clipboard sequence numbers act as tickets.
 * CompleteMoveAsync acts only if the ticket taken before the move still matches, then clears the
 * clipboard when every moved path is gone or writes back the survivors as a cut. CancelCut clears
 * a pending cut only when the sequence number did not change while it re-read.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace AIExplorer.Views;

public static class ClipboardState
{
    private static string[] paths = [];
    private static bool cut;
    public static event Action? Changed;
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    public static IReadOnlyList<string> Paths => paths;
    public static bool Cut => cut;
    internal static string CompletionTrace { get; private set; } = "";

    /// <summary>
    /// Drops paths that are not fully qualified, resolves and trims trailing separators, and
    /// de-duplicates case-insensitively in first-seen order; for example, C:\A\ and c:\a collapse
    /// to C:\A.
    /// </summary>
    private static string[] Normal(IEnumerable<string> input)
        => input.Where(Path.IsPathFullyQualified).Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static string Status => paths.Length == 0 ? "" : (cut ? "이동 대기" : "복사 대기") + " · " + paths.Length.ToString("N0") + "개 · 대상 폴더에서 Ctrl+V";

    /// <summary>
    /// Only the argument's trailing separator is trimmed, so callers must pass a full path to match
    /// the stored entries.
    /// </summary>
    public static bool IsCut(string path) => cut && paths.Contains(Path.TrimEndingDirectorySeparator(path), StringComparer.OrdinalIgnoreCase);

    public static uint Ticket => GetClipboardSequenceNumber();

    public static void Refresh()
    {
        try
        {
            var (input, moving) = FileClipboard.Read();
            var next = Normal(input);
            // The comparison depends on order: the same paths in a different order count as a
            // change and raise Changed.
            if (cut == moving && paths.SequenceEqual(next, StringComparer.OrdinalIgnoreCase)) return;
            paths = next;
            cut = moving;
            Changed?.Invoke();
        }
        catch (COMException) { }
    }

    public static void CancelCut()
    {
        Refresh();
        if (!cut || paths.Length == 0) return;
        var before = Ticket;
        try
        {
            var (current, stillCut) = FileClipboard.Read();
            // Clears only when no clipboard write happened during the read and it still holds the same
            // cut paths.
            if (before == Ticket && stillCut && Normal(current).SequenceEqual(paths, StringComparer.OrdinalIgnoreCase))
                Clipboard.Clear();
        }
        catch (COMException) { }
        Refresh();
    }

    public static async Task CompleteMoveAsync(IEnumerable<string> input, uint ticket)
    {
        CompletionTrace = $"start={ticket}/{Ticket}";
        if (ticket != Ticket) { CompletionTrace += "; changed-before-read"; return; }
        Refresh();
        var expected = Normal(input);
        CompletionTrace += $"; cut={cut}; paths={paths.Length}; same={paths.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase)}";
        if (!cut || !paths.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase)) return;
        // The existence checks run on the thread pool; the ticket is checked again afterwards
        // because the clipboard may have changed during the await.
        var remain = await Task.Run(() => expected.Where(p => File.Exists(p) || Directory.Exists(p)).ToArray());
        CompletionTrace += $"; after-check={Ticket}; remain={remain.Length}";
        if (ticket != Ticket) { CompletionTrace += "; changed-after-existence-check"; return; }
        try
        {
            if (remain.Length == 0) Clipboard.Clear();
            else await FileClipboard.WriteAsync(remain, true, () => Ticket == ticket);
        }
        catch (COMException) { }
        finally { Refresh(); }
    }

    internal static void SetForTests(string[] values, bool moving)
    {
        paths = values;
        cut = moving;
        Changed?.Invoke();
    }
}
