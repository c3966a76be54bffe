/*
 * The shared harness of the in-app self-tests. Check runs one labelled check and records its
 * outcome in results, Assert fails the running check with its message, and Report writes a
 * suite's outcomes as JSON into the test profile. The other helpers make work folders and
 * fixtures, take screenshots, wait for the dispatcher, walk visual trees and hold files or progress
 * callbacks the way the scenarios in the other pieces expect. Last come the fields of the scenario
 * holders whose other halves are in the pieces.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using Microsoft.Win32.SafeHandles;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// Static results store shared by every check in this partial class; the placement run clears
    /// it first, so entries from an earlier run do not remain.
    /// </summary>
    private static readonly List<object> results = new();

    /// <summary>
    /// Anchored pattern: eight digits, six digits and three digits separated by dashes, then
    /// "installer" or "before", a three-part dotted number, and six lowercase hex characters, for
    /// example 00000000-000000-000-before-1.2.3-abcdef; .NET's $ also accepts one trailing newline.
    /// </summary>
    private static readonly Regex AutomaticName = new(
        @"^\d{8}-\d{6}-\d{3}-(installer|before)-\d+\.\d+\.\d+-[a-f0-9]{6}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Written into every synthetic profile; the backup worker refuses a profile without it.
    /// </summary>
    private const string RetentionMarker = "AIExplorer synthetic profile for backup retention030; no user data";

    private static void Assert(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    /// <summary>
    /// Records the label, the outcome and the time taken, and lets a failure through so the suite
    /// stops there; suites report in their finally blocks.
    /// </summary>
    private static async Task Check(string name, Func<Task> body)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            await body();
            results.Add(new { name, ok = true, ms = watch.ElapsedMilliseconds });
        }
        catch (Exception error)
        {
            results.Add(new { name, ok = false, ms = watch.ElapsedMilliseconds, error = error.ToString() });
            throw;
        }
    }

    /// <summary>
    /// Writes the checks run since the suite cleared results to native-test-&lt;suite&gt;.json in
    /// the profile folder.
    /// </summary>
    internal static void Report(AppServices s, string suite) =>
        File.WriteAllText(Path.Combine(s.DataRoot, "native-test-" + suite + ".json"),
            JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Returns once the dispatcher has run everything queued above idle priority, layout and
    /// rendering included.
    /// </summary>
    private static async Task Settle() =>
        await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

    /// <summary>
    /// The run's work folder inside the throwaway test profile.
    /// </summary>
    private static string Work(AppServices s) => Directory.CreateDirectory(Path.Combine(s.DataRoot, "work")).FullName;

    /// <summary>
    /// A new empty folder of the given name under the temp test root, unique to this call.
    /// </summary>
    private static string Temp(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AIExplorerNativeTests", "temp-" + Guid.NewGuid().ToString("N")[..12], name)).FullName;

    private static bool SingleEntry(string folder) => Directory.GetFileSystemEntries(folder).Length == 1;

    /// <summary>
    /// The result path of a compress or extract operation; kind names the step in the failure.
    /// </summary>
    private static string ArchiveResult(Operation? operation, string kind)
    {
        Assert(operation is { Items.Count: 1 }, kind + " 결과 작업 기록");
        return operation!.Items[0].To;
    }

    /// <summary>
    /// Every folder ("D:") and file ("F:" with length and SHA-256) under root by relative path, in
    /// ordinal order, so two trees compare with SequenceEqual.
    /// </summary>
    private static string[] ArchiveTree(string root) =>
        Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
            .Select(p => File.Exists(p)
                ? "F:" + Path.GetRelativePath(root, p).Replace('\\', '/') + ":" + new FileInfo(p).Length + ":" + Hash030(p)
                : "D:" + Path.GetRelativePath(root, p).Replace('\\', '/'))
            .Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Writes entry names exactly as given, unsafe ones included; a mode becomes the entry's
    /// external attributes, which hold the Unix mode in their high word.
    /// </summary>
    private static void ArchiveZip(string path, (string Name, string Text, int? Mode)[] entries)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var item in entries)
        {
            var entry = archive.CreateEntry(item.Name);
            if (item.Mode is int mode) entry.ExternalAttributes = mode;
            using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            writer.Write(item.Text);
        }
    }

    /// <summary>
    /// Where the HWP preview keeps the PDF made from the file as it is now.
    /// </summary>
    private static string CachedPdfPath(AppServices s, string path) =>
        Path.Combine(s.DataRoot, "preview-cache",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path + "|" + DocumentService.Fingerprint(path)))) + ".pdf");

    /// <summary>
    /// Opens the folder without sharing delete access, so renaming or moving it fails until the
    /// handle is disposed.
    /// </summary>
    private static SafeFileHandle HoldRenameDirectory(string folder)
    {
        var handle = CreateFileW(folder, 0x80000000, 3, 0, 3, 0x02000000, 0);
        if (handle.IsInvalid) throw new IOException("폴더 잠금 실패: " + folder, Marshal.GetHRForLastWin32Error());
        return handle;
    }

    internal static string SingleQuoted(string value)
    {
        // Doubles embedded single quotes and wraps the result, so it's becomes 'it''s'.
        return "'" + value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Blocks the copy of file, once, until release is set, and tells started that it is held.
    /// </summary>
    private static void HoldFirstCopy(JobProgress progress, string file, TaskCompletionSource<bool> started, ManualResetEventSlim release)
    {
        if (progress.Type != "copy" || !Path.GetFileName(progress.Current).Equals(Path.GetFileName(file), StringComparison.OrdinalIgnoreCase)) return;
        if (started.TrySetResult(true) && !release.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("복사 대기 해제 없음");
    }

    private static async Task WaitForAiUiAsync(Func<bool> condition, string message)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
        Assert(condition(), message);
    }

    /// <summary>
    /// Clicks the clear button and answers its confirmation box (OK when confirm, else Cancel)
    /// from a pool thread, since the box is modal on the UI thread.
    /// </summary>
    private static async Task ConfirmAiConversationClearAsync(Window owner, System.Windows.Controls.Button clear, bool confirm)
    {
        var answer = Task.Run(async () =>
        {
            for (var i = 0; i < 200; i++)
            {
                var box = FindWindowW(null, "AI 대화 초기화");
                if (box != 0) { PostMessageW(box, 0x0111, confirm ? 1 : 2, 0); return; }
                await Task.Delay(25);
            }
            throw new TimeoutException("AI 대화 초기화 확인 창이 열리지 않았습니다.");
        });
        clear.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await answer;
        await Settle();
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint mode, uint flags, nint template);
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowW(string? className, string title);
    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint window, int message, nint wParam, nint lParam);

    /// <summary>
    /// This is a depth-first search that returns the first element of type T, which may be root
    /// itself. A null root yields null.
    /// </summary>
    private static T? VisualChild<T>(DependencyObject root) where T:DependencyObject {
        if (root is T item) return item; if (root==null) return null;
        for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++){var child=VisualChild<T>(VisualTreeHelper.GetChild(root,i)); if(child!=null)return child;}
        return null;
    }

    private static BitmapSource ColorImage(int width,int height,Color color){var visual=new DrawingVisual();using(var context=visual.RenderOpen())context.DrawRectangle(new SolidColorBrush(color),null,new Rect(0,0,width,height));var bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();return bitmap;}

    /// <summary>
    /// Writes a minimal PDF of the given page count in ASCII. Object 1 is the catalog, 2 the page
    /// tree and 3 a Helvetica font; page i uses object 4 + 2i for the page and 5 + 2i for its
    /// content stream. For five pages that gives 13 objects and a cross-reference Size of 14.
    /// </summary>
    private static string PdfScrollFixture(string folder, string name, int pages)
    {
        List<string> objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{4 + i * 2} 0 R")) + "] /Count " + pages + " >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        ];
        for (var page = 0; page < pages; page++)
        {
            // Each tall 612 by 1440 page prints PAGE n near the top at y 1350 and, after a
            // relative move of -1250, BOTTOM n near y 100, so both ends of every page carry text.
            var stream = "BT /F1 24 Tf 72 1350 Td (PAGE " + (page + 1) + ") Tj 0 -1250 Td (BOTTOM " + (page + 1) + ") Tj ET";
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 1440] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + page * 2) + " 0 R >>");
            objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(stream) + " >>\nstream\n" + stream + "\nendstream");
        }
        var file = new StringBuilder("%PDF-1.4\n");
        // offsets starts with a dummy 0, so offsets[k] is the byte offset of object k; byte counts
        // equal character counts because everything is ASCII.
        var offsets = new List<int> { 0 };
        for (var i = 0; i < objects.Count; i++) { offsets.Add(Encoding.ASCII.GetByteCount(file.ToString())); file.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
        var start = Encoding.ASCII.GetByteCount(file.ToString());
        file.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1)) file.Append(offset.ToString("D10")).Append(" 00000 n \n");
        file.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(start).Append("\n%%EOF");
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, file.ToString(), Encoding.ASCII);
        return path;
    }

    private static string Folder028(AppServices s, string name) => Folder(Work(s), name);

    private static void Shot028(Window view, AppServices s, string name) =>
        CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(view).Handle), Folder(s.DataRoot, "screenshots"), name, "png", false);

    /// <summary>
    /// Yields the root and then each child's subtree in child order, which makes a depth-first
    /// preorder walk built from nested iterators.
    /// </summary>
    static IEnumerable<System.Windows.DependencyObject> ArchiveVisuals(System.Windows.DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in ArchiveVisuals(VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    private static IEnumerable<string> RenameTexts(DataGridRow row) => TodoVisual<TextBlock>(row).Select(text => text.Text);

    sealed partial class ArchiveCommandChecks
    {
        public MainWindow w;
        public AppServices s;
        public string root, input, output, zip, art;
    }

    private sealed partial class PreviewCacheCase
    {
        public string path;
        public FileEntry staleEntry;
        public PdfCacheContext pdfContext;
    }

    private sealed class PdfCacheContext
    {
        public AppServices s;
        public string pdf;
    }

    sealed partial class MenuAndJobChecks
    {
        public MainWindow w;
        public AppServices s;
    }

    private sealed partial class ReleaseSelectionChecks
    {
        public string folder;
        public ReleaseCheckContext releaseContext;
    }

    /// <summary>
    /// The window, services and folder the release checks share, with their screenshot and AI
    /// window lookups.
    /// </summary>
    private sealed class ReleaseCheckContext
    {
        public MainWindow w;
        public AppServices s;
        public string root;

        public void SaveShot(FrameworkElement view, string name) =>
            CaptureService.Save(CaptureService.Snapshot(view, (int)view.ActualWidth, (int)view.ActualHeight), Folder(s.DataRoot, "screenshots"), name, "png", false);

        public Window AiWorkWindow() => Application.Current.Windows.OfType<Window>().Single(item => item.Owner == w && item.Title == "AI 작업");
    }
}
