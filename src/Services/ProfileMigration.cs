/*
 * Merges profiles left in older install locations into the default profile root. Ensure acts only
 * when the target is DefaultRoot. It gathers the local application data folder and every package
 * cache folder that holds an explorer.db, then hands them to Merge. Merge runs one process at a
 * time per target under a named mutex. It backs up the target and each source before changing
 * anything, and it records each source's fingerprint under internal:profile-imports so an
 * unchanged source is not merged again. A registered key file is copied only on the first import.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using AIExplorer.Core;

namespace AIExplorer.Services;

/// <summary>
/// PhysicalPath is the key used both to drop duplicate sources and to record imports, and
/// Fingerprint is compared with that record.
/// </summary>
public sealed class LegacyProfileData
{
    public string Root = ""; public string PhysicalPath = ""; public string Fingerprint = "";
    public List<Metadata> Metadata = new();
    public Dictionary<string, JsonElement> Preferences = new();
    public List<(string Path, string Kind, long Opened)> Recent = new();
    public List<Operation> Operations = new();
}

public static class ProfileMigration
{
    public static void Ensure(string target)
    {
        if (!string.Equals(Path.GetFullPath(target).TrimEnd('\\'), ProfilePersistence.DefaultRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
        var localProgram = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var sources = new List<string> { Path.Combine(localProgram, "AIExplorer") };
        var packages = Path.Combine(localProgram, "Packages");
        if (Directory.Exists(packages))
            foreach (var package in Directory.EnumerateDirectories(packages))
            {
                var candidate = Path.Combine(package, "LocalCache", "Local", "AIExplorer");
                if (File.Exists(Path.Combine(candidate, "explorer.db"))) sources.Add(candidate);
            }
        Merge(target, sources);
    }

    public static void Merge(string target, IEnumerable<string> roots)
    {
        // Upper-casing the full path before hashing makes differently cased spellings of one
        // target share a lock; 20 hex characters of the hash keep the name short and free of path
        // separators.
        var lockKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(target).ToUpperInvariant()))).Substring(0, 20);
        using var migrationLock = new Mutex(false, "Local\\AIExplorer.ProfileMigration." + lockKey);
        var locked = false;
        try
        {
            try { locked = migrationLock.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("사용자 정보 이전을 다른 창에서 진행하고 있습니다. 잠시 후 다시 실행해 주세요.");
            var sources = roots.Where(r => File.Exists(Path.Combine(r, "explorer.db")))
                .Select(Store.ReadLegacyProfile)
                .GroupBy(d => d.PhysicalPath, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            if (sources.Count == 0) return;
            Directory.CreateDirectory(target);
            var imports = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var targetHasDatabase = File.Exists(Path.Combine(target, "explorer.db"));
            if (targetHasDatabase)
                using (var s = new Store(target)) imports = s.Get("internal:profile-imports", imports);
            // Keys are imported only when no import has ever been recorded, which is the first
            // migration into this target.
            var requiresCredentialImport = imports.Count == 0;
            // A source is pending if it was never imported or its fingerprint changed, e.g.
            // recorded ABC but now DEF.
            var pending = sources.Where(d => !imports.TryGetValue(d.PhysicalPath, out var seen) || seen != d.Fingerprint).ToList();
            if (pending.Count == 0) return;
            // The existing target is backed up before any source touches it.
            if (targetHasDatabase) ProfilePersistence.Snapshot(target, "before-legacy-merge");
            var snapshots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in pending)
                snapshots[source.PhysicalPath] = ProfilePersistence.Snapshot(source.Root, "legacy-source", ProfilePersistence.Backups(target))
                    ?? throw new IOException("기존 사용자 정보를 백업하지 못했습니다.");
            // Without a target database, the first pending source's verified backup copy seeds it;
            // that source is still merged below like the others.
            if (!targetHasDatabase) File.Copy(Path.Combine(snapshots[pending[0].PhysicalPath], "explorer.db"), Path.Combine(target, "explorer.db"));
            using (var store = new Store(target))
            {
                foreach (var source in pending)
                {
                    store.MergeLegacyProfile(source);
                    imports[source.PhysicalPath] = source.Fingerprint;
                }
                // The import record is saved only after every pending source has merged.
                store.Set("internal:profile-imports", imports);
            }
            if (requiresCredentialImport && !File.Exists(Path.Combine(target, "api-key.bin")))
                foreach (var source in pending.OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d.Root, "api-key.bin"))))
                    if (File.Exists(Path.Combine(snapshots[source.PhysicalPath], "api-key.bin")))
                    {
                        using var credential = new CredentialService(snapshots[source.PhysicalPath]);
                        // The key is copied from the source's backup, not the live folder, and
                        // only when it reads as Registered; the first such key wins.
                        if (credential.State != CredentialState.Registered) continue;
                        File.Copy(Path.Combine(snapshots[source.PhysicalPath], "api-key.bin"), Path.Combine(target, "api-key.bin"));
                        break;
                    }
            File.WriteAllText(Path.Combine(target, "profile-migration.json"), JsonSerializer.Serialize(new {
                at = DateTimeOffset.Now, target,
                sources = pending.Select(s => new { source = s.PhysicalPath, metadata = s.Metadata.Count, recent = s.Recent.Count, backup = snapshots[s.PhysicalPath] }), originalsRetained = true
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally { if (locked) migrationLock.ReleaseMutex(); }
    }
}
