using System.Text.Json;
using AIExplorer.Core;
using AIExplorer.Services;
using Microsoft.Data.Sqlite;

namespace AIExplorer.Tests;

public class ProfileTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("aiexplorer-profile-").FullName;
    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(root, true); }

    /// <summary>
    /// args[2] is the output JSON path that TryRun writes its report to. The exit code must be 0
    /// when the report's ok is true and 2 when it is false.
    /// </summary>
    static JsonElement Run(params string[] args)
    {
        Assert.True(ProfileMaintenance.TryRun(args, out var exit));
        var json = JsonDocument.Parse(File.ReadAllText(args[2])).RootElement;
        Assert.Equal(json.GetProperty("ok").GetBoolean() ? 0 : 2, exit);
        return json;
    }

    [Fact]
    public void SecondStartKeepsWhatTheFirstSaved()
    {
        var document = Path.Combine(root, "계획.txt"); File.WriteAllText(document, "내용");
        string id;
        // The first services are disposed when the using block ends, before the second instance
        // opens the same profile, so every check below reads persisted data.
        using (var first = new AppServices(Path.Combine(root, "profile")))
        {
            var meta = first.Store.Metadata(document, "");
            meta.Favorite = true; meta.Tags.Add("업무"); first.Store.SaveMeta(meta); id = meta.Id;
            first.Store.Recent(document, "file");
            first.Settings.Theme = "lavender"; first.SaveSettings(first.Settings);
            new WorkspaceService(first.Store).Save("설계", new FolderSession { Path = root, Split = true });
        }
        using var second = new AppServices(Path.Combine(root, "profile"));
        // The metadata is looked up by the id that the first run assigned.
        var kept = second.Store.Metadata(document, id);
        Assert.True(kept.Favorite);
        Assert.Equal(["업무"], kept.Tags);
        Assert.Equal([document], second.Store.RecentPaths());
        Assert.Equal("lavender", second.Settings.Theme);
        Assert.True(new WorkspaceService(second.Store).List().Single(w => w.Name == "설계").Layout.Split);
        // Closing the first run backed up the metadata change: a full snapshot and an export.
        var backups = Directory.GetFileSystemEntries(ProfilePersistence.Backups(second.DataRoot)).Select(Path.GetFileName).ToArray();
        // One backup name contains before- followed by the current version.
        Assert.Contains(backups, name => name!.Contains("before-" + AppInfo.Version));
        Assert.Contains(backups, name => name!.StartsWith("metadata-") && name.EndsWith(".json"));
    }

    [Fact]
    public void VersionChangeTakesSnapshotOnce()
    {
        var profile = Path.Combine(root, "profile");
        new AppServices(profile).Dispose();
        // Writing an older version into profile-version.txt makes the next start see a version
        // change.
        File.WriteAllText(Path.Combine(profile, "profile-version.txt"), "0.2.10");
        new AppServices(profile).Dispose();
        Assert.Equal(AppInfo.Version, File.ReadAllText(Path.Combine(profile, "profile-version.txt")));
        // The third start sees no change, so there is still only one before-<version> snapshot,
        // and it contains explorer.db.
        new AppServices(profile).Dispose();
        var snapshots = Directory.GetDirectories(ProfilePersistence.Backups(profile)).Where(d => d.Contains("before-" + AppInfo.Version)).ToArray();
        Assert.Single(snapshots);
        Assert.True(File.Exists(Path.Combine(snapshots[0], "explorer.db")));
    }

    [Fact]
    public void LegacyProfileIsMergedOnce()
    {
        // The legacy Store and the current profile each save a note for the same document.
        var legacy = Path.Combine(root, "legacy"); var target = Path.Combine(root, "profile");
        var document = Path.Combine(root, "옛문서.txt"); File.WriteAllText(document, "x");
        using (var old = new Store(legacy))
        {
            var meta = old.Metadata(document, ""); meta.Tags.Add("이전"); meta.Note = "옛 메모"; old.SaveMeta(meta);
            old.Set("searches", new List<SearchPreset> { new() { Name = "보고서", Query = "보고서" } });
        }
        using (var current = new AppServices(target))
        {
            var meta = current.Store.Metadata(document, ""); meta.Note = "새 메모"; current.Store.SaveMeta(meta);
        }
        // Merging twice checks that a repeat adds nothing more: the tag appears once, and the
        // saved search preset is not duplicated.
        ProfileMigration.Merge(target, [legacy]);
        ProfileMigration.Merge(target, [legacy]);
        using var merged = new AppServices(target);
        var result = merged.Store.Metadata(document, "");
        Assert.Equal(["이전"], result.Tags);
        // The current note comes first, and the legacy note follows under a marker line.
        Assert.Equal("새 메모\n\n[기존 저장소 메모]\n옛 메모", result.Note);
        Assert.Single(merged.Store.Get("searches", new List<SearchPreset>()));
    }

    [Fact]
    public void ApiKeyIsSavedReadAndRemoved()
    {
        using var services = new AppServices(Path.Combine(root, "profile"));
        var credentials = services.Credentials;
        Assert.Equal(CredentialState.Missing, credentials.State);
        // Text that does not look like a key is refused. A valid key has its surrounding
        // whitespace trimmed before it is saved.
        Assert.Throws<ArgumentException>(() => credentials.Save("not-a-key"));
        credentials.Save("  sk-test-0123456789abcdefghij  ");
        Assert.True(credentials.IsConfigured);
        Assert.Equal("sk-test-0123456789abcdefghij", credentials.Read());
        // api-key.bin must not hold the key as plain text.
        Assert.NotEqual("sk-test-0123456789abcdefghij", File.ReadAllText(Path.Combine(services.DataRoot, "api-key.bin")));
        // Overwriting the file with three bytes and then calling Refresh moves the state to
        // Unreadable.
        File.WriteAllBytes(Path.Combine(services.DataRoot, "api-key.bin"), [1, 2, 3]);
        credentials.Refresh();
        Assert.Equal(CredentialState.Unreadable, credentials.State);
        credentials.Remove();
        Assert.Equal(CredentialState.Missing, credentials.State);
    }

    [Fact]
    public void MaintenanceCommandsReportAndFail()
    {
        var profile = Path.Combine(root, "profile");
        using (var services = new AppServices(profile)) services.Credentials.Save("sk-test-0123456789abcdefghij");
        var output = Path.Combine(root, "result.json");
        // --backup-profile reports a snapshot folder, which must contain both explorer.db and
        // api-key.bin.
        var backup = Run("--backup-profile", profile, output);
        var snapshot = backup.GetProperty("snapshot").GetString()!;
        Assert.True(File.Exists(Path.Combine(snapshot, "explorer.db")) && File.Exists(Path.Combine(snapshot, "api-key.bin")));
        // --profile-status reports the key as Registered, zero meta rows and a fingerprint that is
        // not empty.
        var status = Run("--profile-status", profile, output);
        Assert.Equal("Registered", status.GetProperty("keyState").GetString());
        Assert.Equal(0, status.GetProperty("counts").GetProperty("meta").GetInt64());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("fingerprint").GetString()));
        Assert.True(Run("--compact-search-backups", profile, output).GetProperty("ok").GetBoolean());

        var damaged = Path.Combine(root, "damaged"); Directory.CreateDirectory(damaged);
        File.WriteAllText(Path.Combine(damaged, "explorer.db"), "이 파일은 데이터베이스가 아닙니다");
        // An explorer.db that holds plain text makes the status report ok false, which Run checks
        // as exit code 2.
        var failed = Run("--profile-status", damaged, output);
        Assert.False(failed.GetProperty("ok").GetBoolean());
        // An unknown flag makes TryRun return false, meaning the command was not handled.
        Assert.False(ProfileMaintenance.TryRun(["--other"], out _));
    }

    [Fact]
    public void MetadataExportImportsIntoAnotherProfile()
    {
        var document = Path.Combine(root, "보고서.txt"); File.WriteAllText(document, "x");
        using var services = new AppServices(Path.Combine(root, "profile"));
        var meta = services.Store.Metadata(document, ""); meta.Tags.Add("분기"); meta.Role = "승인"; services.Store.SaveMeta(meta);
        services.Store.Set("settings", new Settings { Theme = "rose" });
        services.Store.Set("apiKeyHint", "비밀");
        services.Store.Recent(document, "file");
        // The export carries metadata, settings and recent paths, but not the apiKeyHint value.
        var json = services.Store.ExportMetadata();
        Assert.DoesNotContain("비밀", json);
        using var other = new Store(Path.Combine(root, "other"));
        // The import into a separate Store reports 1 for this one-document export.
        Assert.Equal(1, other.ImportMetadata(json));
        Assert.Equal("승인", other.Metadata(document, "").Role);
        Assert.Equal("rose", other.Get("settings", new Settings()).Theme);
        Assert.Equal([document], other.RecentPaths());
        // A document with version 3 is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => other.ImportMetadata("""{"version":3}"""));
    }

    [Fact]
    public void WorkspacesAndTodosPersist()
    {
        using var services = new AppServices(Path.Combine(root, "profile"));
        var workspaces = new WorkspaceService(services.Store);
        var first = workspaces.Save("업무", new FolderSession { Path = root });
        // A second workspace with a name already taken gets " (2)". Renaming it back onto the
        // taken name throws.
        var second = workspaces.Save("업무", new FolderSession { Path = "favorites" });
        Assert.Equal("업무 (2)", second.Name);
        Assert.Throws<ArgumentException>(() => workspaces.Rename(second.Id, "업무"));
        workspaces.Delete(first.Id);
        Assert.Equal(["업무 (2)"], workspaces.List().Select(w => w.Name));

        var todos = new TodoService(services.Store);
        // Save trims the title, drops blank tags and keeps only the first of tags that differ only
        // in case. A blank title throws.
        var card = todos.Save(new TodoItem { Title = "  회의 준비 ", Due = DateTime.Now.AddMinutes(10), ReminderMinutes = 30, Tags = ["a", "A", " "] });
        Assert.Equal("회의 준비", card.Title);
        Assert.Equal(["a"], card.Tags);
        Assert.Throws<ArgumentException>(() => todos.Save(new TodoItem { Title = " " }));
        // Due in ten minutes with a 30-minute reminder means the reminder is already due. It is
        // returned once and not again.
        Assert.Single(todos.TakeReminders(DateTime.Now));
        Assert.Empty(todos.TakeReminders(DateTime.Now));
        todos.Complete(card.Id, true);
        Assert.True(todos.List().Single().Completed);
    }
}
