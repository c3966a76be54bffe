/*
 * Tests SearchFilters, the static helpers that describe a SearchOptions in one line and match
 * files, folders and paths against it.
 */
using AIExplorer.Core;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public class SearchFiltersTests
{
    [Fact]
    public void DescribesActiveConditionsInOrder()
    {
        // Default options have no active condition and give the fixed text for "no conditions".
        Assert.Equal("조건 없음", SearchFilters.Describe(new SearchOptions()));
        Assert.False(SearchFilters.HasFilters(new SearchOptions()));
        // The extension text mixes "*.", spaces, commas and semicolons. Describe shows each with a
        // leading dot, keeps the first spelling's case and drops the repeated pdf. 1536 bytes
        // shows as 1.5 KB with no upper limit.
        var options = new SearchOptions { Root = "*", EntryKind = "files", QueryTarget = "body", Extension = "*.PDF; hwp,.pdf", MinBytes = 1536, Tag = "업무", Recursive = false };
        Assert.True(SearchFilters.HasFilters(options));
        Assert.Equal("준비된 모든 폴더 · 파일만 · 문서 본문만 · .PDF, .hwp · 크기 1.5 KB ~ 제한 없음 · #업무 · 현재 폴더만", SearchFilters.Describe(options));
    }

    [Fact]
    public void MatchesEntriesByKindExtensionSizeDateAndTag()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var file = new FileInfo(Path.Combine(root, "report.tar.gz")); File.WriteAllText(file.FullName, new string('x', 100));
            var folder = Directory.CreateDirectory(Path.Combine(root, "docs"));
            var tagged = new Metadata { Tags = ["work/plan"] };
            // The two-part extension tar.gz matches report.tar.gz. A folder never matches an
            // extension, and it also fails a MaxBytes limit.
            Assert.True(SearchFilters.MatchesInfo(file, new SearchOptions { Extension = "tar.gz" }));
            Assert.False(SearchFilters.MatchesInfo(folder, new SearchOptions { Extension = "gz" }));
            Assert.False(SearchFilters.MatchesInfo(file, new SearchOptions { EntryKind = "folders" }));
            Assert.False(SearchFilters.MatchesInfo(file, new SearchOptions { MinBytes = 101 }));
            Assert.False(SearchFilters.MatchesInfo(folder, new SearchOptions { MaxBytes = 1000 }));
            // Dates compare by day: a FromDate of tomorrow excludes a file written today, and a
            // ToDate of today includes it.
            Assert.False(SearchFilters.MatchesInfo(file, new SearchOptions { FromDate = DateTime.Today.AddDays(1) }));
            Assert.True(SearchFilters.MatchesInfo(file, new SearchOptions { ToDate = DateTime.Today }));
            // Tag work matches work/plan, but wor does not, because tags match by whole segment.
            Assert.True(SearchFilters.MatchesInfo(file, new SearchOptions { Tag = "work" }, tagged));
            Assert.False(SearchFilters.MatchesInfo(file, new SearchOptions { Tag = "wor" }, tagged));
            // Paths under _Archive are rejected even without a root. With Recursive false, a path
            // in a subfolder of Root is rejected.
            Assert.False(SearchFilters.AllowsPath(Path.Combine(root, "_Archive", "a.txt"), new SearchOptions()));
            Assert.False(SearchFilters.AllowsPath(Path.Combine(root, "docs", "a.txt"), new SearchOptions { Root = root, Recursive = false }));
        }
        finally { Directory.Delete(root, true); }
    }
}
