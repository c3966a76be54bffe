/*
 * Derives a grouping key and ordering data from file names, then ranks files that share a folder
 * and key from newest to oldest. Parse strips a version token, an eight-digit date and status
 * words from the name, keeping the numbers and date. Classify applies per-file overrides from
 * metadata, then groups non-directory entries and sets latest, old, count and ambiguity flags on
 * each. Grouping reads the Version each entry gets in the first loop, so that loop must finish
 * first.
 */
using System.IO;
using System.Text.RegularExpressions;
using AIExplorer.Core;

namespace AIExplorer.Services;

public static class VersionClassifier
{
    public static VersionInfo Parse(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        var full = Path.GetFileNameWithoutExtension(name);
        var stem = full;
        int[] nums = [];
        // A token is v, ver, version, rev or revision followed by dotted numbers or one letter:
        // "plan_v2.1" gives [2,1], and "plan rev b" gives [2].
        var m = Regex.Match(stem, @"(?:^|[\s_.-])(?:v(?:er(?:sion)?)?|rev(?:ision)?)[\s_.-]*([0-9]+(?:\.[0-9]+)*|[a-z])(?=$|[\s_.()-])", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            nums = char.IsLetter(m.Groups[1].Value[0])
                ? [char.ToUpperInvariant(m.Groups[1].Value[0]) - 'A' + 1]
                : m.Groups[1].Value.Split('.').Select(x => int.TryParse(x, out int v) ? v : 0).ToArray();
            // The match becomes a space so the words on either side stay apart.
            stem = stem.Remove(m.Index, m.Length).Insert(m.Index, " ");
        }
        int date = 0;
        // "memo_2024-03-15" gives Date 20240315; the year must start with 20.
        var d = Regex.Match(stem, @"(?:^|[\s_.-])(20\d{2})[-_.]?(0[1-9]|1[0-2])[-_.]?([0-2]\d|3[01])(?=$|[\s_.()-])");
        if (d.Success) { date = int.Parse(d.Groups[1].Value + d.Groups[2].Value + d.Groups[3].Value); stem = stem.Remove(d.Index, d.Length).Insert(d.Index, " "); }
        stem = Regex.Replace(stem, @"(?:[\s_.()-]+)(?:최종본?|수정본?|초안|final|draft|완료|승인본?)(?=$|[\s_.()-])", " ", RegexOptions.IgnoreCase);
        // Trace: "Report_v2_final.DOCX" loses "_v2", then "_final", then is lowercased, giving Key
        // "report.docx" and Numbers [2].
        stem = Regex.Replace(stem, @"[\s_.()-]+", " ").Trim().ToLowerInvariant();
        return new VersionInfo { Key = stem + ext, Stem = stem, Numbers = nums, Date = date };
    }

    public static void Classify(IList<FileEntry> items, string rule)
    {
        foreach (var e in items)
        {
            e.Version = Parse(e.Name);
            // A metadata group replaces the key but keeps the extension, so files of different
            // types never share a group.
            if (e.Meta.Extra.TryGetValue("version.group", out var group) && !string.IsNullOrWhiteSpace(group)) { e.Version.Key = group.ToLowerInvariant() + e.Extension; e.Version.Stem = group; }
            // The value is parsed through a made-up name, so "v3.1" on a .docx becomes
            // "x_v3.1.docx" and yields [3,1].
            if (e.Meta.Extra.TryGetValue("version.value", out var value) && !string.IsNullOrWhiteSpace(value)) { var parsed = Parse("x_v" + value.TrimStart('v', 'V') + e.Extension); e.Version.Numbers = parsed.Numbers; }
        }
        // The same name in different folders forms separate groups.
        foreach (var g in items.Where(e => !e.IsDirectory).GroupBy(e => Path.GetDirectoryName(e.Path) + "|" + e.Version.Key, StringComparer.OrdinalIgnoreCase))
        {
            var sorted = g.OrderBy(e => e, new EntryComparer(rule)).ToList();
            bool ambiguous = sorted.Count > 1 && sorted.Any(x => !x.Version.Explicit);
            for (int i = 0; i < sorted.Count; i++)
            {
                var e = sorted[i];
                // Only the first entry after sorting is latest; later entries count as old unless
                // they carry a role.
                e.VersionCount = sorted.Count; e.IsLatest = i == 0; e.IsOld = i > 0 && string.IsNullOrEmpty(e.Meta.Role); e.AmbiguousVersion = ambiguous;
            }
        }
    }

    private sealed class EntryComparer : IComparer<FileEntry>
    {
        private readonly string rule;
        public EntryComparer(string rule) => this.rule = rule;

        public int Compare(FileEntry? a, FileEntry? b)
        {
            if (a is null || b is null) return 0;
            // The "mtime" rule ranks by modified time alone, newest first.
            if (rule == "mtime") return b.ModifiedUtc.CompareTo(a.ModifiedUtc);
            if (rule == "date" && a.Version.Date != b.Version.Date) return b.Version.Date.CompareTo(a.Version.Date);
            // Missing parts count as 0, so [2] ties with [2,0], and [2,1] ranks above [2].
            for (int i = 0; i < Math.Max(a.Version.Numbers.Length, b.Version.Numbers.Length); i++)
            {
                int x = i < a.Version.Numbers.Length ? a.Version.Numbers[i] : 0;
                int y = i < b.Version.Numbers.Length ? b.Version.Numbers[i] : 0;
                if (x != y) return y.CompareTo(x);
            }
            // Full ties fall back to the name date, then to the modified time.
            int c = b.Version.Date.CompareTo(a.Version.Date);
            return c != 0 ? c : b.ModifiedUtc.CompareTo(a.ModifiedUtc);
        }
    }
}
