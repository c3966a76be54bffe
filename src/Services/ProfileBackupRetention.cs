/*
 * Validates, compares and prunes profile backups kept under a backup root for one profile root.
 * Full backups are directories holding the database, an optional credential file and a JSON
 * receipt. Settings snapshots are single JSON files, each with a sibling ".info" receipt. ReadFull
 * and ReadMetadata accept an entry only if its name, location, file set, receipt fields, sizes and
 * SHA-256 hashes all agree, and every listing, comparison and deletion acts only on entries they
 * accept. Lock returns a named mutex scoped to the pair of roots, pruning keeps a named entry plus
 * the newest up to fixed limits, and staging cleanup removes pending folders only when they hold
 * known names.
 */
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIExplorer.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

namespace AIExplorer.Services;

public static class ProfileBackupRetention
{
    /// <summary>
    /// A validated backup's path and the creation time read from its receipt, used only for
    /// ordering newest first.
    /// </summary>
    private sealed record Backup(string Path, DateTimeOffset Created);
    /// <summary>
    /// Holds a session-wide named mutex for one pair of roots, acquired in the constructor and
    /// released on Dispose.
    /// </summary>
    private sealed class BackupLock : IDisposable
    {
        private readonly Mutex mutex;
        private bool held;
        public BackupLock(string root, string backupRoot)
        {
            // Both roots are canonicalized and upper-cased before joining, so "C:\p\" and "c:\P"
            // produce the same name and the same mutex.
            var name = Canonical(root).ToUpperInvariant() + "|" + Canonical(backupRoot).ToUpperInvariant();
            // Hashing keeps the name short and free of path characters; the first 32 hex
            // characters are 128 bits of the digest.
            mutex = new Mutex(false, @"Local\AIExplorer-ProfileBackups-" + Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(name)))[..32]);
            // WaitOne blocks with no timeout; an abandoned mutex is still owned by this thread, so
            // held becomes true. Any other failure disposes the mutex and rethrows.
            try { held = mutex.WaitOne(); } catch (AbandonedMutexException) { held = true; }
            catch { mutex.Dispose(); throw; }
        }
        /// <summary>
        /// held is cleared before release so a second Dispose does not release twice; ReleaseMutex
        /// must run on the thread that acquired it.
        /// </summary>
        public void Dispose() { if (held) { held = false; mutex.ReleaseMutex(); } mutex.Dispose(); }
    }

    /// <summary>
    /// Matches "before-" or "installer-" plus a three-part version with an optional "-" or "+"
    /// suffix, e.g. "before-1.2.3-beta.1".
    /// </summary>
    private static readonly Regex AutoReason = new(@"^(?:before|installer)-(?<version>[0-9]+\.[0-9]+\.[0-9]+(?:[-+][0-9A-Za-z.-]+)?)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Directory name: eight, six and three digit stamp, then the reason (which contains the
    /// version), then six lowercase hex characters.
    /// </summary>
    private static readonly Regex FullName = new(@"^(?<stamp>[0-9]{8}-[0-9]{6}-[0-9]{3})-(?<reason>(?:before|installer)-(?<version>[0-9]+\.[0-9]+\.[0-9]+(?:[-+][0-9A-Za-z.-]+)?))-[a-f0-9]{6}$", RegexOptions.CultureInvariant);
    private static readonly Regex MetadataName = new(@"^metadata-(?<stamp>[0-9]{8}-[0-9]{6}-[0-9]{3})-[a-f0-9]{6}\.json$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Staging folder names: ".pending-full-" or ".pending-metadata-" followed by exactly 32
    /// lowercase hex characters.
    /// </summary>
    private static readonly Regex StageName = new(@"^\.pending-(?:full|metadata)-[a-f0-9]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Same version grammar as inside the regexes; used to check a snapshot receipt's version,
    /// where any well-formed version is accepted.
    /// </summary>
    private const string VersionPattern = @"[0-9]+\.[0-9]+\.[0-9]+(?:[-+][0-9A-Za-z.-]+)?";
    private static readonly UTF8Encoding Utf8 = new(false);

    public const int FullBackupLimit = 3;
    public const int MetadataBackupLimit = 50;
    /// <summary>
    /// A full backup's receipt must hold exactly this text in "credential", or ReadFull rejects it.
    /// </summary>
    public const string CredentialDescription = "Windows 사용자 암호화 형식 그대로 보관";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint mode, uint flags, nint template);

    /// <summary>
    /// Absolute path with any trailing separator removed, except that a volume root such as "C:\"
    /// keeps its separator.
    /// </summary>
    public static string Canonical(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    private static bool Same(string a, string b) => string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True only for strict descendants; appending the separator stops "C:\data2" from counting as
    /// inside "C:\data", and a path equal to the parent gives false.
    /// </summary>
    private static bool Inside(string path, string parent)
    {
        var p = Canonical(path); var d = Canonical(parent);
        return p.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// True only when the version in the reason equals the running AppInfo.Version; a well-formed
    /// reason naming any other version gives false.
    /// </summary>
    public static bool AutomaticReason(string reason) => AutoReason.Match(reason) is { Success: true } match && match.Groups["version"].Value == AppInfo.Version;
    public static IDisposable Lock(string root, string backupRoot) => new BackupLock(root, backupRoot);
    /// <summary>
    /// Reads the entry's own attributes; throws when the path does not exist, which every caller's
    /// catch turns into a rejection.
    /// </summary>
    private static bool Reparse(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    /// <summary>
    /// Walks from the path up to the volume root; any existing level that is a reparse point gives
    /// false, while levels not yet created are skipped. Errors also give false.
    /// </summary>
    public static bool SafeAncestors(string path)
    {
        try
        {
            var d = new DirectoryInfo(Canonical(path));
            while (d is not null)
            {
                if (d.Exists && Reparse(d.FullName)) return false;
                d = d.Parent;
            }
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Requires the path to be a direct child of the backup root, not the profile root and not an
    /// ancestor of it, so deleting it cannot touch the profile. Both root chains must be free of
    /// reparse points, and the profile's database and credential must not be links.
    /// </summary>
    private static bool SafeChild(string path, string backupRoot, string root)
    {
        try
        {
            if (!SafeAncestors(root)) return false;
            foreach (var name in new[] { "explorer.db", "api-key.bin" })
            {
                var candidate = Path.Combine(root, name);
                if (File.Exists(candidate) && Reparse(candidate)) return false;
            }
            return Same(Path.GetDirectoryName(Canonical(path))!, backupRoot) && !Same(path, root) &&
                   !Inside(root, path) && SafeAncestors(backupRoot) && !Reparse(path);
        }
        catch { return false; }
    }
    /// <summary>
    /// Every entry must be a regular file with an allowed name; any subdirectory, link or unknown
    /// name fails. With required given, an empty directory fails; with required null it passes.
    /// </summary>
    private static bool PlainFiles(string directory, ISet<string> allowed, ISet<string>? required = null)
    {
        try
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                var info = new FileInfo(path);
                if ((info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                    !allowed.Contains(info.Name) || !seen.Add(info.Name))
                    return false;
            }
            return required is null || required.IsSubsetOf(seen);
        }
        catch { return false; }
    }
    /// <summary>
    /// Fresh sets on each call, so no caller can mutate a shared set.
    /// </summary>
    private static HashSet<string> FullFiles() => new(new[] { "explorer.db", "api-key.bin", "backup-info.json" }, StringComparer.Ordinal);
    private static HashSet<string> FullRequired() => new(new[] { "explorer.db", "backup-info.json" }, StringComparer.Ordinal);

    /// <summary>
    /// JsonDocument keeps duplicate keys, so this compares distinct names with all names:
    /// {"a":1,"a":2} gives 1 against 2 and fails. Non-objects fail.
    /// </summary>
    private static bool UniqueProperties(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() ==
        value.EnumerateObject().Count();
    /// <summary>
    /// Unique names, the same count and every name in the list together mean the property set
    /// equals names exactly.
    /// </summary>
    private static bool ExactProperties(JsonElement value, params string[] names) =>
        UniqueProperties(value) && value.EnumerateObject().Count() == names.Length &&
        value.EnumerateObject().All(p => names.Contains(p.Name, StringComparer.Ordinal));
    /// <summary>
    /// True only for a JSON string; null, numbers and missing keys fail and leave result empty.
    /// </summary>
    private static bool String(JsonElement value, string key, out string result)
    {
        result = ""; return value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String && (result = item.GetString()!) is not null;
    }
    /// <summary>
    /// True only for an integer that fits in Int64; fractions and numeric strings fail.
    /// </summary>
    private static bool Number(JsonElement value, string key, out long result)
    {
        result = 0; return value.TryGetProperty(key, out var item) && item.TryGetInt64(out result);
    }
    /// <summary>
    /// The recorded source must be fully qualified and equal the profile root after
    /// canonicalization, so a relative path fails even if it would resolve to the root.
    /// </summary>
    private static bool Source(JsonElement info, string root) =>
        String(info, "source", out var source) && Path.IsPathFullyQualified(source!) && Same(source!, root);
    /// <summary>
    /// Builds the format-2 receipt from files already in the directory; explorer.db must exist or
    /// the length read throws. Property names match the set ReadFull demands, but ReadFull accepts
    /// only kind "automatic-full", so a receipt written with automatic false is never listed or
    /// pruned. credentialSha256 is null without a credential file, as ReadFull requires.
    /// </summary>
    public static string FullInfo(string root, string reason, string directory, bool automatic) => JsonSerializer.Serialize(new
    {
        format = 2, kind = automatic ? "automatic-full" : "preserved-full", completed = true, version = AppInfo.Version,
        created = DateTimeOffset.Now, reason, source = Canonical(root), credential = CredentialDescription,
        databaseBytes = new FileInfo(Path.Combine(directory, "explorer.db")).Length,
        databaseSha256 = Hash(Path.Combine(directory, "explorer.db")),
        credentialPresent = File.Exists(Path.Combine(directory, "api-key.bin")),
        credentialBytes = File.Exists(Path.Combine(directory, "api-key.bin")) ? new FileInfo(Path.Combine(directory, "api-key.bin")).Length : 0L,
        credentialSha256 = File.Exists(Path.Combine(directory, "api-key.bin")) ? Hash(Path.Combine(directory, "api-key.bin")) : null
    });
    /// <summary>
    /// Uppercase hex, as Convert.ToHexString returns; ReadFull compares it ordinally, so receipts
    /// must store uppercase.
    /// </summary>
    public static string Hash(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    public static bool DatabaseOk(string file)
    {
        // The file URI with immutable=1 lets SQLite read without locking or creating journal
        // files; read-only mode and no pooling keep the file unchanged and the handle closed on
        // dispose.
        var uri = new Uri(Path.GetFullPath(file)).AbsoluteUri + "?immutable=1";
        var builder = new SqliteConnectionStringBuilder { DataSource = uri, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check";
        // quick_check returns the single row "ok" when it finds no damage; any other result, or an
        // open failure, counts as invalid.
        return command.ExecuteScalar()?.ToString() == "ok";
    }
    /// <summary>
    /// Returns the backup only when the name, location, file set and receipt all agree; any failure
    /// or exception gives null.
    /// </summary>
    private static Backup? ReadFull(string directory, string root, string backupRoot)
    {
        try
        {
            var match = FullName.Match(Path.GetFileName(directory));
            // The stamp must parse as a real time, so a thirteenth month is rejected even though
            // the regex allows it.
            if (!match.Success || !DateTime.TryParseExact(match.Groups["stamp"].Value, "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _) || !SafeChild(directory, backupRoot, root) || !PlainFiles(directory, FullFiles(), FullRequired()))
                return null;
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "backup-info.json")));
            var info = document.RootElement;
            // Checks shared by both receipt layouts; reason and version must equal the groups
            // taken from the directory name.
            if (!UniqueProperties(info) || !Source(info, root) || !String(info, "reason", out var reason) ||
                reason != match.Groups["reason"].Value || !String(info, "version", out var version) ||
                version != match.Groups["version"].Value || !String(info, "created", out var createdText) ||
                !DateTimeOffset.TryParse(createdText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var created) ||
                !String(info, "credential", out var credential) || credential != CredentialDescription)
                return null;
            var profile = Path.Combine(directory, "explorer.db");
            var key = Path.Combine(directory, "api-key.bin");
            // With "format", the format-2 receipt is checked against recorded sizes and hashes;
            // without it, only five properties are allowed and the database must pass quick_check
            // instead.
            if (info.TryGetProperty("format", out var format))
            {
                if (!ExactProperties(info, "format", "kind", "completed", "version", "created", "reason", "source", "credential",
                        "databaseBytes", "databaseSha256", "credentialPresent", "credentialBytes", "credentialSha256") ||
                    !format.TryGetInt32(out var formatVersion) ||
                    formatVersion != 2 || !String(info, "kind", out var kind) || kind != "automatic-full" ||
                    !info.TryGetProperty("completed", out var completed) || completed.ValueKind != JsonValueKind.True ||
                    !Number(info, "databaseBytes", out var databaseBytes) || new FileInfo(profile).Length != databaseBytes ||
                    !String(info, "databaseSha256", out var databaseHash) ||
                    !string.Equals(Hash(profile), databaseHash, StringComparison.Ordinal))
                    return null;
                // credentialPresent must be a JSON boolean equal to whether the file exists, and
                // credentialBytes must be present either way.
                if (!info.TryGetProperty("credentialPresent", out var hasKey) ||
                    (hasKey.ValueKind is not JsonValueKind.True and not JsonValueKind.False) ||
                    hasKey.GetBoolean() != File.Exists(key) ||
                    !Number(info, "credentialBytes", out var keyBytes))
                    return null;
                // With a credential file, its size and hash must match; without one, the receipt
                // must record zero bytes and an explicit null hash.
                if (File.Exists(key))
                {
                    if (new FileInfo(key).Length != keyBytes || !String(info, "credentialSha256", out var keyHash) ||
                        Hash(key) != keyHash) return null;
                }
                else if (keyBytes != 0 || !info.TryGetProperty("credentialSha256", out var empty) || empty.ValueKind != JsonValueKind.Null)
                    return null;
            }
            else if (!ExactProperties(info, "version", "created", "reason", "source", "credential") || !DatabaseOk(profile))
                return null;
            // Rechecks the file set after the slow reads, so an entry added while hashing causes
            // rejection.
            if (!PlainFiles(directory, FullFiles(), FullRequired())) return null;
            return new Backup(directory, created);
        }
        catch { return null; }
    }
    /// <summary>
    /// Lists every subdirectory and silently drops those ReadFull rejects, so they are never
    /// counted or deleted.
    /// </summary>
    private static List<Backup> FullBackups(string root, string backupRoot)
    {
        if (!Directory.Exists(backupRoot) || !SafeAncestors(backupRoot)) return [];
        return Directory.EnumerateDirectories(backupRoot).Select(p => ReadFull(p, root, backupRoot)).Where(p => p is not null)
            .Cast<Backup>().ToList();
    }

    /// <summary>
    /// Links and differing lengths give false before reading; the files are then compared in 64 KiB
    /// chunks until both reach the end.
    /// </summary>
    public static bool SameFileBytes(string a, string b)
    {
        if (!File.Exists(a) || !File.Exists(b) || Reparse(a) || Reparse(b) || new FileInfo(a).Length != new FileInfo(b).Length) return false;
        using var x = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var y = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.Read);
        var left = new byte[65536]; var right = new byte[65536];
        while (true)
        {
            var count = x.Read(left, 0, left.Length);
            if (count != y.Read(right, 0, right.Length)) return false;
            if (count == 0) return true;
            if (!left.AsSpan(0, count).SequenceEqual(right.AsSpan(0, count))) return false;
        }
    }
    /// <summary>
    /// Compares the staged files with the newest valid full backup only, breaking ties on Created
    /// by path descending. Returns that backup's path when the credential presence, credential
    /// bytes and database bytes all match, otherwise null.
    /// </summary>
    public static string? EqualFull(string root, string backupRoot, string stagedDirectory)
    {
        try
        {
            var latest = FullBackups(root, backupRoot).OrderByDescending(p => p.Created).ThenByDescending(p => p.Path, StringComparer.Ordinal).FirstOrDefault();
            if (latest is null) return null;
            var key = Path.Combine(stagedDirectory, "api-key.bin"); var latestKey = Path.Combine(latest.Path, "api-key.bin");
            // A credential present in only one side fails; both absent passes on to the database
            // comparison.
            if (File.Exists(key) != File.Exists(latestKey) || File.Exists(key) && !SameFileBytes(key, latestKey)) return null;
            return SameFileBytes(Path.Combine(stagedDirectory, "explorer.db"), Path.Combine(latest.Path, "explorer.db")) ? latest.Path : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Opens a handle on each file before deletion; read-only or reparse-point files throw. On any
    /// failure, handles already opened are disposed and the error is rethrown, so the caller gets
    /// all handles or none.
    /// </summary>
    private static List<SafeFileHandle> DeleteLeases(IEnumerable<string> files)
    {
        var handles = new List<SafeFileHandle>();
        try
        {
            foreach (var file in files)
            {
                if ((File.GetAttributes(file) & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0)
                    throw new IOException("보호된 백업 파일입니다.");
                // Opens the entry with the access, sharing and flag values given here; an invalid
                // handle becomes a Win32Exception carrying the last error.
                var handle = CreateFileW(file, 0x00010000, 7, 0, 3, 0x00200000, 0);
                if (handle.IsInvalid)
                {
                    handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                handles.Add(handle);
            }
            return handles;
        }
        catch { foreach (var handle in handles) handle.Dispose(); throw; }
    }
    private static void DeleteFull(Backup backup, string root, string backupRoot)
    {
        // Revalidates first, so a backup that changed since it was listed is skipped.
        if (ReadFull(backup.Path, root, backupRoot) is null) return;
        var entries = new[] { "explorer.db", "api-key.bin", "backup-info.json" }.Select(n => Path.Combine(backup.Path, n)).Where(File.Exists).ToArray();
        var leases = DeleteLeases(entries);
        try
        {
            // If the file set changed after the leases were taken, nothing is deleted; finally
            // still releases the handles.
            if (!PlainFiles(backup.Path, FullFiles(), FullRequired())) return;
            foreach (var path in entries) File.Delete(path);
        }
        finally { foreach (var lease in leases) lease.Dispose(); }
        // Non-recursive, after the leases are released; it throws if anything remains, leaving the
        // directory in place.
        Directory.Delete(backup.Path, false);
    }
    /// <summary>
    /// Sorting on Same descending puts keep first, then newest first, and everything after the
    /// first three is deleted. With five valid backups and keep the oldest, keep and the two newest
    /// stay. Each deletion's failure is ignored.
    /// </summary>
    public static void PruneFull(string root, string backupRoot, string keep)
    {
        try
        {
            foreach (var stale in FullBackups(root, backupRoot).OrderByDescending(p => Same(p.Path, keep))
                .ThenByDescending(p => p.Created).Skip(FullBackupLimit))
                try { DeleteFull(stale, root, backupRoot); } catch { }
        }
        catch { }
    }
    public static bool ValidMetadata(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Requires exactly four properties: version 2, metadata and recent arrays, and a
            // preferences object.
            return ExactProperties(root, "version", "metadata", "preferences", "recent") &&
                   root.TryGetProperty("version", out var version) && version.TryGetInt32(out var versionValue) && versionValue == 2 &&
                   root.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Array &&
                   root.TryGetProperty("preferences", out var preferences) && preferences.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("recent", out var recent) && recent.ValueKind == JsonValueKind.Array;
        }
        catch { return false; }
    }
    /// <summary>
    /// Builds the receipt ReadMetadata expects: the same property set, uppercase SHA-256 of the
    /// payload, and file, which must equal the snapshot's own file name.
    /// </summary>
    public static string MetadataInfo(string root, string fileName, byte[] payload) => JsonSerializer.Serialize(new
    {
        format = 1, kind = "automatic-metadata", completed = true, source = Canonical(root),
        reason = "metadata", version = AppInfo.Version, created = DateTimeOffset.Now,
        file = fileName, bytes = (long)payload.Length, sha256 = Convert.ToHexString(SHA256.HashData(payload))
    });
    private static Backup? ReadMetadata(string file, string root, string backupRoot)
    {
        try
        {
            var match = MetadataName.Match(Path.GetFileName(file));
            if (!match.Success || !DateTime.TryParseExact(match.Groups["stamp"].Value, "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _) || !SafeChild(file, backupRoot, root)) return null;
            var receipt = file + ".info";
            // The receipt must exist and not be a link, and no other entry may start with the
            // snapshot name plus "."; a stray "x.json.bak" beside "x.json" rejects the snapshot.
            if (!File.Exists(receipt) || Reparse(receipt) || Directory.EnumerateFileSystemEntries(backupRoot)
                .Any(p => Path.GetFileName(p).StartsWith(Path.GetFileName(file) + ".", StringComparison.OrdinalIgnoreCase) &&
                          !string.Equals(p, receipt, StringComparison.OrdinalIgnoreCase))) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(receipt));
            var info = document.RootElement;
            // The receipt's properties must match exactly; unlike full backups, the version may be
            // any well-formed version rather than the current one.
            if (!ExactProperties(info, "format", "kind", "completed", "source", "reason", "version", "created", "file", "bytes", "sha256") ||
                !Number(info, "format", out var format) || format != 1 || !String(info, "kind", out var kind) || kind != "automatic-metadata" ||
                !info.TryGetProperty("completed", out var completed) || completed.ValueKind != JsonValueKind.True || !Source(info, root) ||
                !String(info, "reason", out var reason) || reason != "metadata" || !String(info, "version", out var version) ||
                !Regex.IsMatch(version!, "^" + VersionPattern + "$", RegexOptions.CultureInvariant) ||
                !String(info, "file", out var recordedFile) || recordedFile != Path.GetFileName(file) ||
                !String(info, "created", out var createdText) ||
                !DateTimeOffset.TryParse(createdText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var created) ||
                !Number(info, "bytes", out var bytes) || new FileInfo(file).Length != bytes ||
                !String(info, "sha256", out var hash)) return null;
            var payload = File.ReadAllBytes(file);
            // The payload must itself pass ValidMetadata and hash to the recorded value; its
            // length was already checked against "bytes".
            return ValidMetadata(payload) && Convert.ToHexString(SHA256.HashData(payload)) == hash ? new Backup(file, created) : null;
        }
        catch { return null; }
    }
    private static List<Backup> MetadataBackups(string root, string backupRoot)
    {
        if (!Directory.Exists(backupRoot) || !SafeAncestors(backupRoot)) return [];
        return Directory.EnumerateFiles(backupRoot, "metadata-*.json").Select(p => ReadMetadata(p, root, backupRoot))
            .Where(p => p is not null).Cast<Backup>().ToList();
    }
    /// <summary>
    /// Compares only with the newest valid snapshot, using the same tie-break as EqualFull; any
    /// error gives null.
    /// </summary>
    public static string? EqualMetadata(string root, string backupRoot, byte[] payload)
    {
        try
        {
            var latest = MetadataBackups(root, backupRoot).OrderByDescending(p => p.Created).ThenByDescending(p => p.Path, StringComparer.Ordinal).FirstOrDefault();
            return latest is not null && File.ReadAllBytes(latest.Path).AsSpan().SequenceEqual(payload) ? latest.Path : null;
        }
        catch { return null; }
    }
    public static void PruneMetadata(string root, string backupRoot, string keep)
    {
        try
        {
            // Same ordering as PruneFull: keep first, then newest, with everything past 50
            // removed.
            foreach (var stale in MetadataBackups(root, backupRoot).OrderByDescending(p => Same(p.Path, keep))
                .ThenByDescending(p => p.Created).Skip(MetadataBackupLimit))
            {
                try
                {
                    // Revalidates just before deletion and leases both files, so a snapshot
                    // changed or replaced since listing is left alone.
                    if (ReadMetadata(stale.Path, root, backupRoot) is not null)
                    {
                        var receipt = stale.Path + ".info";
                        var leases = DeleteLeases(new[] { stale.Path, receipt });
                        try { File.Delete(stale.Path); File.Delete(receipt); }
                        finally { foreach (var lease in leases) lease.Dispose(); }
                    }
                }
                catch { }
            }
        }
        catch { }
    }
    public static void WriteDurable(string file, byte[] bytes)
    {
        // CreateNew throws if the file exists, so nothing is overwritten; Flush(true) asks the OS
        // to write its buffers to disk before returning.
        using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes); stream.Flush(true);
    }
    public static void CleanStage(string stage, string backupRoot)
    {
        try
        {
            // Acts only on a pending-named folder directly under the backup root, with no links in
            // its chain; anything else is left untouched.
            if (!StageName.IsMatch(Path.GetFileName(stage)) || !Same(Path.GetDirectoryName(stage)!, backupRoot) ||
                !SafeAncestors(stage) || !Directory.Exists(stage)) return;
            var entries = Directory.EnumerateFileSystemEntries(stage).ToArray();
            // Any subdirectory or link inside leaves the whole folder untouched.
            if (entries.Any(p => (File.GetAttributes(p) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)) return;
            foreach (var path in entries)
            {
                var name = Path.GetFileName(path);
                // A temporary receipt is a name ending in ".info" whose remainder, after [..^5]
                // drops those five characters, is a snapshot name.
                var tempReceipt = name.EndsWith(".info", StringComparison.Ordinal) &&
                    MetadataName.IsMatch(name[..^5]);
                // Allows the full-backup files, SQLite's -wal, -shm and -journal files, snapshots
                // and their receipts; one unknown name stops cleanup before anything is deleted.
                if (name != "explorer.db" && name != "api-key.bin" && name != "backup-info.json" &&
                    name != "explorer.db-wal" && name != "explorer.db-shm" && name != "explorer.db-journal" &&
                    !MetadataName.IsMatch(name) && !tempReceipt) return;
            }
            // The read-only flag is cleared first because File.Delete fails on read-only files.
            foreach (var path in entries) { File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly); File.Delete(path); }
            Directory.Delete(stage, false);
        }
        catch { }
    }
    /// <summary>
    /// Deletes a published snapshot only when it sits directly under a link-free backup root and
    /// holds exactly the given payload, so a different file with the same name is kept. Its receipt
    /// is not touched.
    /// </summary>
    public static void CleanPublishedMetadata(string file, byte[] payload, string backupRoot)
    {
        try
        {
            if (Same(Path.GetDirectoryName(file)!, backupRoot) && SafeAncestors(backupRoot) && MetadataName.IsMatch(Path.GetFileName(file)) &&
                File.Exists(file) && !Reparse(file) && File.ReadAllBytes(file).AsSpan().SequenceEqual(payload)) File.Delete(file);
        }
        catch { }
    }
}
