/*
 * Tests FileCleanupService.ArchiveAsync on a hand-built group of two versions: the kept version
 * stays, the other moves to its Target under _Archive, and the recorded operations undo the move.
 */
using AIExplorer.Core;
using AIExplorer.Services;

namespace AIExplorer.Tests;

// ScanAsync reads shell icons (WPF images), which do not load on Linux; the groups here are built
// the way ScanAsync builds them.
public class CleanupTests
{
    [Fact]
    public async Task AnOldVersionIsArchivedAndTheArchiveIsUndoneButAChangedKeeperStopsIt()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var services = new AppServices(Path.Combine(root, "profile"));
            var folder = Directory.CreateDirectory(Path.Combine(root, "정리")).FullName;
            CleanupFile Version(string name)
            {
                var path = Path.Combine(folder, name);
                File.WriteAllText(path, name);
                // The fingerprint is taken when the version is created, so any later change to the
                // file no longer matches it.
                return new() { Entry = new FileEntry { Path = path, Name = name }, Fingerprint = DocumentService.Fingerprint(path), Normalized = "설계요구사항", Target = Path.Combine(folder, "_Archive", "설계요구사항", name) };
            }
            CleanupFile latest = Version("설계요구사항_v10.txt"), old = Version("설계요구사항_v1.txt");
            var group = new CleanupGroup { Name = "설계요구사항", Items = [latest, old] };
            // Keep marks latest as the version to stay, so old is the only one archived.
            group.Keep(latest);
            var cleanup = new FileCleanupService(services);
            var operations = new List<Operation>();
            await cleanup.ArchiveAsync([group], operations.Add, CancellationToken.None);
            Assert.True(File.Exists(old.Target) && !File.Exists(old.Entry.Path) && File.Exists(latest.Entry.Path));
            foreach (var operation in operations) await services.Files.UndoAsync(operation);
            Assert.True(File.Exists(old.Entry.Path) && !File.Exists(old.Target));
            File.AppendAllText(latest.Entry.Path, "변경");
            // After the kept file's content changes, ArchiveAsync refuses with IOException, even
            // with a null callback, and the old version is not moved.
            await Assert.ThrowsAsync<IOException>(() => cleanup.ArchiveAsync([group], null, CancellationToken.None));
            Assert.True(File.Exists(old.Entry.Path));
        }
        finally { Directory.Delete(root, true); }
    }
}
