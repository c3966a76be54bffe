/*
 * Handles installer command-line switches and always reports the result in a JSON file. TryRun
 * returns false for anything else so the caller can go on with normal startup. For a recognized
 * switch it returns true, with exitCode 2 on failure. The arguments are the switch, an optional
 * profile root and an optional output path, which defaults to a file in the temp folder.
 */
using System.Text.Json;
using AIExplorer.Core;
using Microsoft.Data.Sqlite;

namespace AIExplorer.Services;

public static class ProfileMaintenance
{
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        // For example, "--profile-status D:\p out.json" is handled, while an empty argument list
        // or "--other" returns false.
        if (args.Length == 0 || (args[0] is not "--backup-profile" and not "--profile-status" and not "--compact-search-backups")) return false;
        // Relative paths are resolved against the current directory.
        var root = args.Length > 1 ? Path.GetFullPath(args[1]) : ProfilePersistence.DefaultRoot;
        var output = args.Length > 2 ? Path.GetFullPath(args[2]) :
            Path.Combine(Path.GetTempPath(), "AIExplorer-profile-maintenance-result.json");
        try
        {
            if (args[0] == "--compact-search-backups")
            {
                var results = BackupCompaction.Run(root);
                File.WriteAllText(output, JsonSerializer.Serialize(new { ok = results.TrueForAll(r => r.State != "failed"), results }));
                // A single result in the failed state makes ok false and the exit code 2.
                exitCode = results.Exists(r => r.State == "failed") ? 2 : 0;
                return true;
            }
            var backup = args[0] == "--backup-profile"
                ? ProfilePersistence.Snapshot(root, "installer-" + AppInfo.Version) : null;
            var counts = new Dictionary<string, long>();
            string? businessFingerprint = null;
            var database = Path.Combine(root, "explorer.db");
            if (File.Exists(database))
            {
                var builder = new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly };
                using var connection = new SqliteConnection(builder.ToString());
                connection.Open();
                // The fingerprint is taken on the read-only connection before
                // SearchCache.Attach runs.
                businessFingerprint = ProfileDatabase.UserFingerprint(connection);
                if (File.Exists(Path.Combine(root, "search.db"))) SearchCache.Attach(connection, root, true);
                foreach (var table in new[] { "meta", "recent", "docs", "summaries", "kv", "operations" })
                {
                    using var c = connection.CreateCommand();
                    c.CommandText = "SELECT count(*) FROM " + table;
                    try { counts[table] = Convert.ToInt64(c.ExecuteScalar()); }
                    catch (SqliteException) { counts[table] = 0; }
                }
            }
            var keyState = CredentialState.Missing;
            // With no profile folder, the key state stays Missing and no CredentialService is
            // created.
            if (Directory.Exists(root))
            {
                using var credentials = new CredentialService(root);
                keyState = credentials.State;
            }
            File.WriteAllText(output, JsonSerializer.Serialize(new
            {
                ok = true,
                root,
                snapshot = backup,
                keyState = keyState.ToString(),
                fingerprint = businessFingerprint,
                counts
            }));
            return true;
        }
        catch (Exception ex)
        {
            // Any failure still writes a JSON file with the message and returns true, so the
            // caller does not go on to normal startup.
            exitCode = 2;
            File.WriteAllText(output, JsonSerializer.Serialize(new { ok = false, root, error = ex.Message }));
            return true;
        }
    }
}
