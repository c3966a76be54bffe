/*
 * Builds the summary shown for a selection of explorer entries. Calculate removes duplicate paths,
 * finds the common parent folder, the shared tags and role, and the range of modified dates. It
 * then walks the selected items and their contents without recursion to total file sizes and count
 * extensions. Unreadable, linked or vanished items are counted as skipped instead of stopping the
 * walk. Rows then turns the finished object into label and value pairs for display.
 */
using AIExplorer.Core;
using System.IO;

namespace AIExplorer.Services;

public sealed class SelectionProperties
{
    public int SelectedFiles { get; set; }
    public int SelectedFolders { get; set; }
    public long Bytes { get; set; }
    public int CountedFiles { get; set; }
    public int Skipped { get; set; }
    public string Location { get; set; } = "";
    public string Tags { get; set; } = "";
    public string Roles { get; set; } = "";
    public string Dates { get; set; } = "";
    public Dictionary<string, int> Extensions { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static SelectionProperties Calculate(IReadOnlyList<FileEntry> entries, CancellationToken ct)
    {
        // Duplicates are detected after trimming trailing separators, so "C:\A\" and "C:\A" count
        // once.
        var selected = entries.DistinctBy(e => Path.TrimEndingDirectorySeparator(e.Path), StringComparer.OrdinalIgnoreCase).ToArray();
        var parents = selected.Select(e => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(e.Path)) ?? e.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var common = parents.FirstOrDefault() ?? "";
        // The candidate climbs one level at a time until every parent equals it or
        // FileService.Inside accepts it; parents "C:\A\B" and "C:\A\C" end at "C:\A". Parents on
        // different drives end at an empty string, shown as "여러 위치".
        while (common.Length > 0 && parents.Any(p => !p.Equals(common, StringComparison.OrdinalIgnoreCase) && !FileService.Inside(common, p)))
            common = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(common)) ?? "";
        // The tag set starts from the first entry and is intersected with the rest. tagsDiffer is
        // set when any entry has tags beyond the shared ones.
        var tags = selected.Length == 0 ? new HashSet<string>() : new HashSet<string>(selected[0].Meta.Tags, StringComparer.OrdinalIgnoreCase);
        foreach (var item in selected.Skip(1)) tags.IntersectWith(item.Meta.Tags);
        var tagsDiffer = selected.Any(e => !tags.SetEquals(e.Meta.Tags));
        // Default timestamps are left out, so entries with unknown dates do not pull the range
        // back to the minimum date.
        var validDates = selected.Select(e => e.ModifiedUtc).Where(d => d != default).Select(d => d.ToLocalTime()).OrderBy(d => d).ToArray();
        var result = new SelectionProperties
        {
            SelectedFiles = entries.Count(e => !e.IsDirectory),
            SelectedFolders = entries.Count(e => e.IsDirectory),
            Location = common.Length > 0 ? common : "여러 위치",
            Tags = (tags.Count > 0 ? string.Join(", ", tags) : "없음") + (tagsDiffer ? " · 서로 다른 태그 있음" : ""),
            Roles = selected.Select(e => e.Meta.Role).Distinct().Count() == 1 ? selected[0].Meta.Role.Length == 0 ? "자동 판정" : selected[0].Meta.Role : "여러 값",
            Dates = validDates.Length == 0 ? "확인 불가" : validDates.First().ToString("yyyy-MM-dd HH:mm") + " ~ " + validDates.Last().ToString("yyyy-MM-dd HH:mm")
        };
        // The walk starts only from items that are not inside another selected folder, so a
        // selected file inside a selected folder is not counted twice.
        var stack = new Stack<string>(selected.Where(e => !selected.Any(other => other.IsDirectory && !other.Path.Equals(e.Path, StringComparison.OrdinalIgnoreCase) && FileService.Inside(other.Path, e.Path))).Select(e => e.Path).ToArray());
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var path = stack.Pop();
            // The seen set on full paths skips any path reached a second time.
            if (!seen.Add(Path.GetFullPath(path))) continue;
            try
            {
                var attributes = File.GetAttributes(path);
                // Reparse points such as links and junctions are counted as skipped and never
                // followed, which keeps the walk from looping or leaving the selection.
                if ((attributes & FileAttributes.ReparsePoint) != 0) { result.Skipped++; continue; }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    try { foreach (var child in Directory.EnumerateFileSystemEntries(path)) { ct.ThrowIfCancellationRequested(); stack.Push(child); } }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { result.Skipped++; }
                    continue;
                }
                // checked makes an overflowing total throw OverflowException, which the filter
                // below does not catch.
                result.Bytes = checked(result.Bytes + new FileInfo(path).Length);
                result.CountedFiles++;
                // Extensions are lower-cased so ".PDF" and ".pdf" merge; files without one count
                // under "확장자 없음".
                var extension = Path.GetExtension(path).ToLowerInvariant(); if (extension.Length == 0) extension = "확장자 없음";
                result.Extensions[extension] = result.Extensions.GetValueOrDefault(extension) + 1;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { result.Skipped++; }
        }
        return result;
    }

    public IEnumerable<(string, string)> Rows()
    {
        yield return ("선택", SelectedFiles + "개 파일 · " + SelectedFolders + "개 폴더");
        // When items were skipped, the total notes that it covers only the items that could be
        // checked.
        yield return ("총 크기", Bytes.ToString("N0") + " 바이트 (" + (Bytes / 1048576.0).ToString("N2") + " MB)" + (Skipped > 0 ? " · 확인된 항목만 합산" : ""));
        yield return ("합산한 파일", CountedFiles.ToString("N0") + "개 · 하위 항목 포함, 중복 제외");
        yield return ("공통 위치", Location);
        yield return ("수정일 범위", Dates);
        yield return ("공통 태그", Tags);
        yield return ("대표본·승인 상태", Roles);
        // Extensions are listed from most to least frequent.
        yield return ("확장자", string.Join(" · ", Extensions.OrderByDescending(x => x.Value).Select(x => x.Key + " " + x.Value.ToString("N0") + "개")));
        // This row appears only when at least one item was skipped.
        if (Skipped > 0) yield return ("확인하지 못한 항목", Skipped.ToString("N0") + "개 · 접근 제한, 연결 파일 또는 삭제된 항목");
    }
}
