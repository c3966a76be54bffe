/*
 * Checks that SelectionProperties.Calculate totals a selection that holds both a folder and a file
 * inside it, counting c.txt only once: 4 + 4 = 8 bytes over two files. It also checks the shared
 * location, the extension count, the tag summary and the row text, and that a cancelled token
 * throws.
 */
using AIExplorer.Core;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public class SelectionPropertiesTests
{
    /// <summary>
    /// Row builds a FileEntry without a size, so the byte total has to come from the files on disk.
    /// </summary>
    static FileEntry Row(string path, bool folder, params string[] tags) => new() { Path = path, Name = Path.GetFileName(path), IsDirectory = folder, Meta = new Metadata { Tags = [.. tags] } };

    [Fact]
    public void TotalsASelectionCountingNestedItemsOnce()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var child = Directory.CreateDirectory(Path.Combine(root, "child")).FullName;
            File.WriteAllText(Path.Combine(root, "a.txt"), "1234");
            File.WriteAllText(Path.Combine(child, "c.txt"), "5678");
            FileEntry[] selected = [Row(child, true, "공통", "폴더"), Row(Path.Combine(child, "c.txt"), false, "공통"), Row(Path.Combine(root, "a.txt"), false, "공통")];
            var properties = SelectionProperties.Calculate(selected, CancellationToken.None);
            Assert.Equal((8L, 2, 2, 1), (properties.Bytes, properties.CountedFiles, properties.SelectedFiles, properties.SelectedFolders));
            Assert.Equal(2, properties.Extensions[".txt"]);
            Assert.Equal(root, properties.Location);
            // 공통 is on every row and 폴더 is on only one, so the summary shows the shared tag and
            // notes that other tags differ.
            Assert.Equal("공통 · 서로 다른 태그 있음", properties.Tags);
            Assert.Contains(("총 크기", "8 바이트 (0.00 MB)"), properties.Rows());
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.Throws<OperationCanceledException>(() => SelectionProperties.Calculate(selected, cancelled.Token));
        }
        finally { Directory.Delete(root, true); }
    }
}
