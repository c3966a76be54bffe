/*
 * Interprets SearchOptions for searching and display. It parses extension lists, reports whether
 * any condition differs from the defaults, tests file system entries and paths against the
 * conditions, and builds a Korean summary of the active ones. Extensions is the shared parser
 * behind HasFilters, MatchesInfo and Describe, so all three read the extension field the same way.
 */
using AIExplorer.Core;

namespace AIExplorer.Services;

public static class SearchFilters
{
    /// <summary>
    /// Splits on semicolons, commas and whitespace, then strips leading stars and dots; "*.PDF;
    /// hwp,.pdf" gives ["PDF", "hwp"], keeping the first spelling of case-insensitive duplicates.
    /// </summary>
    public static string[] Extensions(string value) =>
        [.. value.Split([';', ',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim().TrimStart('*', '.')).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// The defaults taken as "no filter" are a specific root, recursive search, no archives, kind
    /// and target "all", and empty or null values everywhere else.
    /// </summary>
    public static bool HasFilters(SearchOptions o) => o.Root == "*" || !o.Recursive || o.IncludeArchives || o.EntryKind != "all" ||
        o.QueryTarget != "all" || Extensions(o.Extension).Length != 0 || !string.IsNullOrWhiteSpace(o.Tag) ||
        o.FromDate != null || o.ToDate != null || o.MinBytes != null || o.MaxBytes != null;

    public static bool MatchesInfo(FileSystemInfo info, SearchOptions o, Metadata? metadata = null, bool includeTag = true)
    {
        var isDirectory = (info.Attributes & FileAttributes.Directory) != 0;
        // && binds tighter than ||, so this rejects folders under "files" and files under
        // "folders".
        if (o.EntryKind == "files" && isDirectory || o.EntryKind == "folders" && !isDirectory) return false;
        var extensions = Extensions(o.Extension);
        // Any extension filter excludes folders. Matching by suffix lets a multi-part entry such
        // as "tar.gz" work.
        if (extensions.Length != 0 && (isDirectory || !extensions.Any(e => info.Name.EndsWith("." + e, StringComparison.OrdinalIgnoreCase)))) return false;
        // Only calendar days are compared, so the end date includes that whole day.
        if (o.FromDate != null && info.LastWriteTime.Date < o.FromDate.Value.Date || o.ToDate != null && info.LastWriteTime.Date > o.ToDate.Value.Date) return false;
        if (o.MinBytes != null || o.MaxBytes != null)
        {
            // Size limits apply only to files, so any size bound excludes folders.
            if (isDirectory) return false;
            var size = ((FileInfo)info).Length;
            if (o.MinBytes != null && size < o.MinBytes.Value || o.MaxBytes != null && size > o.MaxBytes.Value) return false;
        }
        // A tag matches exactly or as a parent in a slash path: "work" matches "work/plan".
        // Entries without metadata fail this test.
        if (includeTag && !string.IsNullOrWhiteSpace(o.Tag) && metadata?.Tags.Any(t => t.Equals(o.Tag, StringComparison.OrdinalIgnoreCase) || t.StartsWith(o.Tag + "/", StringComparison.OrdinalIgnoreCase)) != true) return false;
        return true;
    }

    public static bool AllowsPath(string path, SearchOptions o)
    {
        // Any path segment named _Archive excludes the path unless archives are included.
        if (!o.IncludeArchives && path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("_Archive", StringComparer.OrdinalIgnoreCase)) return false;
        // In non-recursive mode only direct children pass: for root "C:\Docs\" and path
        // "C:\Docs\a.txt", the directory "C:\Docs" equals the trimmed root.
        if (!o.Recursive && !string.IsNullOrWhiteSpace(o.Root) && !string.Equals(Path.GetDirectoryName(path), Path.TrimEndingDirectorySeparator(o.Root), StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    public static string Describe(SearchOptions o)
    {
        var parts = new List<string>();
        if (o.Root == "*") parts.Add("준비된 모든 폴더");
        if (o.EntryKind != "all") parts.Add(o.EntryKind == "files" ? "파일만" : "폴더만");
        if (o.QueryTarget != "all") parts.Add(o.QueryTarget == "name" ? "파일명만" : "문서 본문만");
        var extensions = Extensions(o.Extension);
        if (extensions.Length != 0) parts.Add(string.Join(", ", extensions.Select(e => "." + e)));
        // Open bounds show as "0" below and "제한 없음" above.
        if (o.MinBytes != null || o.MaxBytes != null) parts.Add("크기 " + (o.MinBytes == null ? "0" : Size(o.MinBytes.Value)) + " ~ " + (o.MaxBytes == null ? "제한 없음" : Size(o.MaxBytes.Value)));
        if (o.FromDate != null || o.ToDate != null) parts.Add("수정일 " + (o.FromDate?.ToString("yyyy-MM-dd") ?? "전체") + " ~ " + (o.ToDate?.ToString("yyyy-MM-dd") ?? "전체"));
        if (!string.IsNullOrWhiteSpace(o.Tag)) parts.Add("#" + o.Tag);
        if (!o.Recursive) parts.Add("현재 폴더만");
        if (o.IncludeArchives) parts.Add("_Archive 포함");
        return parts.Count == 0 ? "조건 없음" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Units step by 1024 and "0.##" drops trailing zeros: 1536 gives "1.5 KB" and 1048576 gives "1
    /// MB".
    /// </summary>
    public static string Size(long bytes) => bytes < 1024 ? bytes + " B"
        : bytes < 1048576 ? $"{bytes / 1024.0:0.##} KB"
        : bytes < 1073741824 ? $"{bytes / 1048576.0:0.##} MB"
        : $"{bytes / 1073741824.0:0.##} GB";
}
