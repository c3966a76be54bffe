/*
 * Creates and publishes profile backups. Snapshot stages a full backup in a hidden .pending
 * folder: a verified database copy, the key file and an info file. It then either returns a
 * matching earlier automatic backup or moves the stage to a time-stamped name. SaveMetadata does
 * the same for a category export, which it publishes as a data and info file pair. Both hold
 * ProfileBackupRetention.Lock over the root and the backup folder throughout, and on failure they
 * remove the stage before rethrowing.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AIExplorer.Services;

public static partial class ProfilePersistence
{
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".AIExplorer");
    /// <summary>
    /// Backups of the default profile go beside it in .AIExplorerBackups; any other root keeps them
    /// in its own backups folder.
    /// </summary>
    public static string Backups(string root) => string.Equals(Path.GetFullPath(root).TrimEnd('\\'), DefaultRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".AIExplorerBackups")
        : Path.Combine(root, "backups");

    public static string? Snapshot(string root, string reason, string? backupFolder = null)
    {
        root = ProfileBackupRetention.Canonical(root);
        var database = Path.Combine(root, "explorer.db");
        // Returns null without a database, so callers must handle a missing snapshot.
        if (!File.Exists(database)) return null;
        // The reason becomes part of the folder name, so separators and invalid file name
        // characters are rejected.
        if (reason.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            reason.Contains(Path.DirectorySeparatorChar) || reason.Contains(Path.AltDirectorySeparatorChar))
            throw new ArgumentException("백업 이유에 경로 문자를 사용할 수 없습니다.", nameof(reason));
        var folder = ProfileBackupRetention.Canonical(backupFolder ?? Backups(root));
        using var guard = ProfileBackupRetention.Lock(root, folder);
        Directory.CreateDirectory(folder);
        var backup = Path.Combine(folder, ".pending-full-" + Guid.NewGuid().ToString("N"));
        // Only backups into the default folder with a reason accepted by AutomaticReason are
        // automatic; a caller that passes its own folder never gets deduplication or pruning.
        var automatic = backupFolder == null && ProfileBackupRetention.AutomaticReason(reason);
        try
        {
            Directory.CreateDirectory(backup);
            ProfileDatabase.CopyUserDatabase(database, Path.Combine(backup, "explorer.db"));
            var credential = Path.Combine(root, "api-key.bin");
            if (File.Exists(credential))
            {
                using var source = new FileStream(credential, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var target = new FileStream(Path.Combine(backup, "api-key.bin"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // Forcing the key bytes to disk means the info file is never written ahead of an
                // unflushed key copy.
                source.CopyTo(target); target.Flush(flushToDisk: true);
            }
            ProfileBackupRetention.WriteDurable(Path.Combine(backup, "backup-info.json"),
                new UTF8Encoding(false).GetBytes(ProfileBackupRetention.FullInfo(root, reason, backup, automatic)));
            if (automatic)
            {
                // When EqualFull returns an earlier backup, the new stage is discarded and that
                // backup's path is returned instead.
                var unchanged = ProfileBackupRetention.EqualFull(root, folder, backup);
                if (unchanged != null)
                {
                    ProfileBackupRetention.CleanStage(backup, folder); ProfileBackupRetention.PruneFull(root, folder, unchanged); return unchanged;
                }
            }
            string destination;
            // The name joins a local yyyyMMdd-HHmmss-fff stamp, the reason and six hex characters,
            // and the loop retries until no file or folder of that name exists.
            do destination = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + reason + "-" + Guid.NewGuid().ToString("N")[..6]);
            while (Directory.Exists(destination) || File.Exists(destination));
            PublishDirectory(backup, destination);
            // Pruning runs only for automatic backups and only after the new one is published.
            if (automatic) ProfileBackupRetention.PruneFull(root, folder, destination);
            return destination;
        }
        catch
        {
            // A failed stage is removed so no half-written .pending folder is left behind.
            ProfileBackupRetention.CleanStage(backup, folder);
            throw;
        }
    }

    public static void Prepare(string root)
    {
        // Migration runs first, so any merged legacy data is included in the version snapshot.
        ProfileMigration.Ensure(root);
        var versionFile = Path.Combine(root, "profile-version.txt");
        // A snapshot is taken when the version file is missing or names another version; Prepare
        // does not update that file, and until MarkVersion runs every Prepare snapshots again.
        if (File.Exists(Path.Combine(root, "explorer.db")) &&
            (!File.Exists(versionFile) || File.ReadAllText(versionFile).Trim() != AIExplorer.Core.AppInfo.Version))
            Snapshot(root, "before-" + AIExplorer.Core.AppInfo.Version);
    }

    public static void MarkVersion(string root)
        => File.WriteAllText(Path.Combine(root, "profile-version.txt"), AIExplorer.Core.AppInfo.Version, new UTF8Encoding(false));

    public static string SaveMetadata(Store store)
    {
        var root = ProfileBackupRetention.Canonical(store.Root);
        var folder = ProfileBackupRetention.Canonical(Backups(root));
        using var guard = ProfileBackupRetention.Lock(root, folder);
        Directory.CreateDirectory(folder);
        // The export is encoded as UTF-8 without a byte order mark and checked before anything is
        // written.
        var data = new UTF8Encoding(false).GetBytes(store.ExportMetadata());
        if (!ProfileBackupRetention.ValidMetadata(data)) throw new InvalidDataException("분류 정보 백업 형식을 확인할 수 없습니다.");
        // An export identical to an existing backup returns that backup and writes nothing new.
        var unchanged = ProfileBackupRetention.EqualMetadata(root, folder, data);
        if (unchanged != null)
        {
            ProfileBackupRetention.PruneMetadata(root, folder, unchanged);
            return unchanged;
        }
        string backup;
        do
        {
            backup = Path.Combine(folder, "metadata-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N")[..6] + ".json");
        } while (File.Exists(backup) || Directory.Exists(backup) || File.Exists(backup + ".info"));
        // Prepare under a non-backup name and publish the completed pair.
        var stage = Path.Combine(folder, ".pending-metadata-" + Guid.NewGuid().ToString("N"));
        var staged = Path.Combine(stage, Path.GetFileName(backup));
        var dataPublished = false;
        var completed = false;
        try
        {
            Directory.CreateDirectory(stage);
            ProfileBackupRetention.WriteDurable(staged, data);
            ProfileBackupRetention.WriteDurable(staged + ".info",
                new UTF8Encoding(false).GetBytes(ProfileBackupRetention.MetadataInfo(root, Path.GetFileName(backup), data)));
            // The data file moves first and its info file second; dataPublished marks the window
            // in which only the data file is published.
            File.Move(staged, backup);
            dataPublished = true;
            File.Move(staged + ".info", backup + ".info");
            completed = true;
            ProfileBackupRetention.CleanStage(stage, folder);
            ProfileBackupRetention.PruneMetadata(root, folder, backup);
            return backup;
        }
        catch
        {
            // A data file published without its info file must not look like a user metadata backup.
            if (dataPublished && !completed)
            {
                // Removes the published data file that has no info file.
                ProfileBackupRetention.CleanPublishedMetadata(backup, data, folder);
            }
            ProfileBackupRetention.CleanStage(stage, folder);
            throw;
        }
    }
}
