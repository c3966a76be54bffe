/*
 * The properties a set of selected entries has in common, for the multi-selection properties
 * window. Properties gives the quick values at once; a value the entries do not share is null and
 * shows as "여러 값". FillPropertyRowsAsync then runs the slower checks one after another and
 * fills their rows as each ends: how many items are only in the cloud, the size of the selected
 * folders, which files another program holds open, and the files' MIME types as the shell reports
 * them. SelectionManager lets the rows of such a form be picked and copied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;

namespace AIExplorer.Views;

public static class SharedEntrySet
{
    public sealed record PropertyRow(string Caption, object? Value);
    public sealed record PropertyGroup(string Category, IReadOnlyList<PropertyRow> Rows);

    public const string FolderSizeCaption = "폴더 크기 계산";
    public const string TargetPathCaption = "위치";

    public static IEnumerable<PropertyGroup> Properties(FileEntry[] entries)
    {
        object? Shared<T>(Func<FileEntry, T> read) { var values = entries.Select(read).Distinct().Take(2).ToArray(); return values.Length == 1 ? values[0] : null; }
        var files = entries.Where(e => !e.IsDirectory).ToArray();
        yield return new("일반",
        [
            new("종류", Shared(e => e.TypeText)),
            new(TargetPathCaption, Shared(e => Path.GetDirectoryName(e.Path.TrimEnd('\\')) ?? e.Path)),
            new("파일 크기 합계", files.Sum(e => e.Size)),
            new("수정한 날짜", Shared(e => e.ModifiedUtc)),
        ]);
        yield return new("정보",
        [
            new("공통 태그", entries.Select(e => (IEnumerable<string>)e.Meta.Tags).Aggregate((a, b) => a.Intersect(b, StringComparer.OrdinalIgnoreCase)).ToArray()),
            new("즐겨찾기", Shared(e => e.Meta.Favorite)),
            new("대표본·승인 상태", Shared(e => e.Meta.Role.Length > 0 ? e.Meta.Role : "자동 판정")),
            new("메모", Shared(e => e.Meta.Note)),
        ]);
    }

    public static string Display(object? value) => value switch
    {
        null => "여러 값",
        DateTime time => time == default ? "확인 불가" : time.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
        long bytes => bytes.ToString("N0") + " 바이트 (" + SearchFilters.Size(bytes) + ")",
        bool flag => flag ? "예" : "아니요",
        string[] { Length: 0 } => "없음",
        string[] items => string.Join(", ", items),
        string { Length: 0 } => "없음",
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// The captions to fill are the headers the caller appended after row offset. Each header is
    /// moved, with a value line beside it, to the two places that cells gives relative to the
    /// first header, and the value is filled once its check ends. shell is the Shell.Application
    /// object that answers the MIME type. finished gets the last caption filled.
    /// </summary>
    public static async Task FillPropertyRowsAsync(Panel form, FileEntry[] entries, object shell, CancellationToken ct,
        Func<int, string, int[]> cells, int offset, Action<string> finished)
    {
        var headers = form.Children.OfType<TextBlock>().Skip(offset * 2).Where(t => Checks.ContainsKey(t.Text)).ToArray();
        if (headers.Length == 0) return;
        var start = form.Children.IndexOf(headers[0]);
        foreach (var header in headers) form.Children.Remove(header);
        var rows = headers.Select((header, i) => (Header: header, Cells: cells(offset + i, header.Text),
            Value: new TextBlock { Text = "확인 중…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 4, 6) }))
            .OrderBy(row => row.Cells.Min()).ToArray();
        foreach (var (header, place, value) in rows)
        {
            if (place[0] < place[1]) { form.Children.Insert(start + place[0], header); form.Children.Insert(start + place[1], value); }
            else { form.Children.Insert(start + place[1], value); form.Children.Insert(start + place[0], header); }
            SelectionManager.Register028(form, offset + place.Min() / 2);
        }
        var last = "";
        foreach (var (header, _, value) in rows)
        {
            ct.ThrowIfCancellationRequested();
            value.Text = await Checks[header.Text](entries, shell, ct);
            last = header.Text;
        }
        finished(last);
    }

    static readonly Dictionary<string, Func<FileEntry[], object, CancellationToken, Task<string>>> Checks = new()
    {
        ["캐시 상태 확인"] = (entries, _, ct) => Task.Run(() =>
        {
            var online = entries.Count(e => { ct.ThrowIfCancellationRequested(); try { return ShellInterop.Availability(e.Path) == "online-only"; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } });
            return $"이 PC에 있음 {entries.Length - online:N0}개 · 온라인 전용 {online:N0}개";
        }, ct),
        [FolderSizeCaption] = async (entries, _, ct) =>
        {
            var folders = entries.Where(e => e.IsDirectory).ToArray();
            if (folders.Length == 0) return "선택한 폴더 없음";
            var size = await Task.Run(() => SelectionProperties.Calculate(folders, ct), ct);
            return $"{size.Bytes:N0} 바이트 ({SearchFilters.Size(size.Bytes)}) · 파일 {size.CountedFiles:N0}개" + (size.Skipped > 0 ? $" · 확인하지 못한 항목 {size.Skipped:N0}개" : "");
        },
        ["잠김 상태 확인"] = (entries, _, ct) => Task.Run(() =>
        {
            var locked = entries.Where(e => !e.IsDirectory).Where(e =>
            {
                ct.ThrowIfCancellationRequested();
                try { using var stream = new FileStream(e.Path, FileMode.Open, FileAccess.Read, FileShare.None); return false; }
                catch (IOException) { return File.Exists(e.Path); }
                catch (UnauthorizedAccessException) { return false; }
            }).Select(e => e.Name).ToArray();
            return locked.Length == 0 ? "다른 프로그램이 사용 중인 파일 없음" : $"사용 중 {locked.Length:N0}개 · " + string.Join(", ", locked.Take(5)) + (locked.Length > 5 ? " …" : "");
        }, ct),
        // Shell.Application is an apartment object, so it is asked on the calling (UI) thread.
        ["MIME 형식 가져오기"] = async (entries, shell, ct) =>
        {
            var types = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries.Where(e => !e.IsDirectory))
            {
                ct.ThrowIfCancellationRequested();
                dynamic? folder = ((dynamic)shell).NameSpace(Path.GetDirectoryName(entry.Path));
                var type = folder?.ParseName(entry.Name)?.ExtendedProperty("System.MIMEType") as string;
                types.Add(string.IsNullOrEmpty(type) ? "알 수 없음" : type);
                // Lets the window paint and take input between files.
                await Task.Yield();
            }
            return types.Count == 0 ? "파일 없음" : string.Join(", ", types);
        },
    };
}

/// <summary>
/// Rows are the label and value pairs of a form. A click picks a row (Ctrl adds to the picked
/// rows) and Ctrl+C copies the picked rows as "label TAB value" lines.
/// </summary>
public static class SelectionManager
{
    sealed class Rows { public readonly SortedDictionary<int, (TextBlock Label, TextBlock Value)> All = []; public readonly HashSet<int> Picked = []; }
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Panel, Rows> forms = new();

    /// <summary>
    /// Registers the last two children added to form as the given row.
    /// </summary>
    public static void Register028(Panel form, int row)
    {
        var count = form.Children.Count;
        if (count < 2 || form.Children[count - 2] is not TextBlock label || form.Children[count - 1] is not TextBlock value) return;
        if (!forms.TryGetValue(form, out var rows))
        {
            forms.Add(form, rows = new());
            form.Focusable = true;
            form.KeyDown += (_, e) =>
            {
                if (e.Key != Key.C || Keyboard.Modifiers != ModifierKeys.Control || rows.Picked.Count == 0) return;
                Clipboard.SetText(string.Join(Environment.NewLine, rows.All.Where(r => rows.Picked.Contains(r.Key)).Select(r => r.Value.Label.Text + "\t" + r.Value.Value.Text)));
                e.Handled = true;
            };
        }
        rows.All[row] = (label, value);
        void pick(object sender, MouseButtonEventArgs e)
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) rows.Picked.Clear();
            if (!rows.Picked.Add(row)) rows.Picked.Remove(row);
            foreach (var (key, pair) in rows.All)
                pair.Label.Background = pair.Value.Background = rows.Picked.Contains(key) ? (Brush)Application.Current.Resources["ExplorerSelection"] : null;
            form.Focus();
        }
        label.MouseLeftButtonDown += pick;
        value.MouseLeftButtonDown += pick;
    }
}
