/*
 * Tests the search filter two ways, which should agree. First, Files.Matches is called on single
 * paths, with options that filter by extension and then also by stored tag. Second, a PathScanner
 * walks the folder tree and passes each batch through FileService.EnrichSearchMetadata and
 * FileService.Filters while holding the file service's read lock. Only the tagged PDF outside
 * _Archive should pass.
 */
using AIExplorer.Core;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public class FileSearchTests
{
    [Fact]
    public async Task ScannedPathsAreFilteredByNameKindAndStoredTag()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var services = new AppServices(Path.Combine(root, "profile"));
            var files = services.Files;
            var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            Directory.CreateDirectory(Path.Combine(work, "sub", "_Archive"));
            foreach (var name in new[] { "a.pdf", "b.txt", Path.Combine("sub", "c.pdf"), Path.Combine("sub", "_Archive", "old.pdf") })
                File.WriteAllText(Path.Combine(work, name), name);
            var tagged = files.Entry(Path.Combine(work, "sub", "c.pdf"));
            // Matches is handed the store, so the tag has to be saved there before the tag checks
            // below can see it.
            tagged.Meta.Tags.Add("업무/검토"); services.Store.SaveMeta(tagged.Meta);
            var options = new SearchOptions { Root = work, Extension = "pdf" };
            Assert.True(Files.Matches(Path.Combine(work, "a.pdf"), false, options, services.Store));
            Assert.False(Files.Matches(Path.Combine(work, "b.txt"), false, options, services.Store));
            // A directory is rejected while an extension is set, and the _Archive file is rejected
            // by its path even though its extension matches.
            Assert.False(Files.Matches(Path.Combine(work, "sub"), true, options, services.Store));
            Assert.False(Files.Matches(Path.Combine(work, "sub", "_Archive", "old.pdf"), false, options, services.Store));

            // Tag 업무 matches the stored 업무/검토 as a leading segment, while the untagged a.pdf now
            // fails.
            options.Tag = "업무";
            Assert.True(Files.Matches(tagged.Path, false, options, services.Store));
            Assert.False(Files.Matches(Path.Combine(work, "a.pdf"), false, options, services.Store));
            var found = new List<string>();
            var scanner = new PathScanner(batch =>
            {
                // The finally block releases the read lock even if enrichment or filtering throws
                // inside the scanner's callback.
                files.EnterReadOnly();
                try { found.AddRange(FileService.EnrichSearchMetadata(batch.As<ScanResult, string>(), options).Where(e => FileService.Filters(e, options)).Select(e => e.Path)); }
                finally { files.ExitReadOnly(); }
            }, CancellationToken.None);
            await scanner.ScanAsync(work, true, CancellationToken.None);
            Assert.Equal([tagged.Path], found);
        }
        finally { Directory.Delete(root, true); }
    }
}
