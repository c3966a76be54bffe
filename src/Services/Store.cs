/*
 * Store keeps all local state in one SQLite file under a profile root. That state covers JSON
 * preferences in kv, per-path metadata, recent paths, AI summaries, operation records, AI run
 * history and AI conversation turns, and indexed documents are read through separate connections.
 * Every command on the shared connection is built by Command and serialized by the gate lock.
 * Execute also raises MetadataChanged when the SQL writes to a metadata-related table. Metadata
 * rows are keyed by a normalized full path, and SavePathMetadata assigns path-derived ids and
 * removes duplicates in one transaction. Legacy profiles are read read-only and merged without
 * overwriting, and JSON backups are exported and imported with key-like and secret-like preference
 * names skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using AIExplorer.Core;
using AIExplorer.Interop;

namespace AIExplorer.Services;

/// <summary>
/// Owns the shared connection opened in the constructor for its whole lifetime. Dispose closes that
/// connection while holding the lock.
/// </summary>
public sealed class Store : IDisposable
{
    /// <summary>
    /// Every serialize and deserialize call in this class uses these options. Property names match
    /// regardless of casing when read back, and stored values are written compactly.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = false };
    private readonly SqliteConnection db;
    /// <summary>
    /// One SqliteConnection is shared by all callers, so every command on db runs while this lock
    /// is held. The extra connections opened by SearchConnection and SaveIndexedDocument do not
    /// take this lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Ordinal comparison that ignores case. Documents uses it to keep a document whose path is the
    /// root itself.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public string Root { get; }
    /// <summary>
    /// Creates the root folder if needed, then opens or creates explorer.db. WAL mode lets readers
    /// on other connections proceed while this connection writes, and the 5000 ms busy timeout
    /// makes a locked database wait instead of failing at once. All core tables are created
    /// idempotently. meta gets a plain index and a NOCASE index on path because most lookups
    /// compare paths with COLLATE NOCASE.
    /// </summary>
    public Store(string root)
    {
        Root = root;
        Directory.CreateDirectory(root);
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(root, "explorer.db"), Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
        db.Open();
        Execute("PRAGMA journal_mode=WAL;PRAGMA busy_timeout=5000;" +
            "CREATE TABLE IF NOT EXISTS kv(key TEXT PRIMARY KEY,value TEXT);" +
            "CREATE TABLE IF NOT EXISTS meta(id TEXT PRIMARY KEY,path TEXT,tags TEXT,note TEXT,role TEXT,favorite INTEGER,grp TEXT,ord INTEGER,extra TEXT);CREATE INDEX IF NOT EXISTS meta_path ON meta(path);" +
            "CREATE INDEX IF NOT EXISTS meta_path_nocase ON meta(path COLLATE NOCASE);" +
            "CREATE TABLE IF NOT EXISTS recent(path TEXT PRIMARY KEY,kind TEXT,opened INTEGER);" +
            "CREATE TABLE IF NOT EXISTS summaries(path TEXT,kind TEXT,fingerprint TEXT,value TEXT,PRIMARY KEY(path,kind));" +
            "CREATE TABLE IF NOT EXISTS operations(id TEXT PRIMARY KEY,value TEXT,created INTEGER);");
        // Receives the open connection and the root after the core tables exist. The docs table
        // read elsewhere in this class is not created in this constructor.
        SearchCache.Initialize(db, root);
    }
    private SqliteCommand Command(string sql, params object[] values)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return command;
    }
    /// <summary>
    /// Runs the statement under the lock, then raises MetadataChanged after the lock is released,
    /// but only if the SQL text contains one of the listed fragments (case ignored). Example: Set's
    /// "INSERT OR REPLACE INTO kv" raises it, while Recent's "INSERT OR REPLACE INTO recent" and
    /// RemoveDocument's "DELETE FROM docs" do not.
    /// </summary>
    public void Execute(string sql, params object[] values)
    {
        lock (gate) { using var c = Command(sql, values); c.ExecuteNonQuery(); }
        if (sql.Contains("INTO ai_runs211", StringComparison.OrdinalIgnoreCase)
            || sql.Contains("INTO summaries", StringComparison.OrdinalIgnoreCase) || sql.Contains("INTO operations", StringComparison.OrdinalIgnoreCase)
            || sql.Contains("INTO kv", StringComparison.OrdinalIgnoreCase) || sql.Contains("INTO meta", StringComparison.OrdinalIgnoreCase)
            || sql.Contains("DELETE FROM meta", StringComparison.OrdinalIgnoreCase) || sql.Contains("UPDATE meta", StringComparison.OrdinalIgnoreCase))
            MetadataChanged?.Invoke();
    }
    /// <summary>
    /// Creates the table and its scope index on every call, then inserts a turn with no reply.
    /// sequence is an INTEGER PRIMARY KEY, so it follows insert order, and ReadAiConversation
    /// orders by it. The send time is stored as round-trip "O" text. The returned Id is what
    /// CompleteAiConversationTurn expects.
    /// </summary>
    internal AiConversationTurn AddAiConversationTurn(string scope, string prompt)
    {
        var turn = new AiConversationTurn(Guid.NewGuid().ToString("N"), DateTime.UtcNow, prompt, null);
        Execute("CREATE TABLE IF NOT EXISTS ai_conversation_turns (sequence INTEGER PRIMARY KEY, scope TEXT NOT NULL, id TEXT NOT NULL UNIQUE, sent TEXT NOT NULL, prompt TEXT NOT NULL, reply TEXT);CREATE INDEX IF NOT EXISTS ai_conversation_scope ON ai_conversation_turns(scope, sequence);");
        Execute("INSERT INTO ai_conversation_turns(scope,id,sent,prompt) VALUES(@p0,@p1,@p2,@p3)", scope, turn.Id, turn.SentUtc.ToString("O"), prompt);
        return turn;
    }
    /// <summary>
    /// Stores the reply as JSON on the row with this id. An unknown id updates nothing. The table
    /// must already exist, which AddAiConversationTurn ensures.
    /// </summary>
    internal void CompleteAiConversationTurn(string id, AiWorkReply reply) => Execute("UPDATE ai_conversation_turns SET reply=@p0 WHERE id=@p1", JsonSerializer.Serialize(reply, Json), id);
    /// <summary>
    /// Returns an empty list when the table has never been created. Otherwise it reads the newest
    /// limit turns and reverses them into oldest-first order. Example: turns with sequence 1 to 10
    /// and limit 3 are read as 10, 9, 8 and returned as 8, 9, 10.
    /// </summary>
    internal List<AiConversationTurn> ReadAiConversation(string scope, int limit)
    {
        lock (gate)
        {
            using var exists = Command("SELECT 1 FROM sqlite_schema WHERE name='ai_conversation_turns'");
            if (exists.ExecuteScalar() == null) return new();
            using var select = Command("SELECT id, sent, prompt, reply FROM ai_conversation_turns WHERE scope=@p0 ORDER BY sequence DESC LIMIT @p1", scope, limit);
            using var reader = select.ExecuteReader();
            var turns = new List<AiConversationTurn>();
            while (reader.Read())
            {
                AiWorkReply? reply = null;
                // A NULL reply stays null, meaning the turn is still pending. A reply that fails
                // to parse becomes an AiWorkReply carrying an error notice, so one damaged row
                // does not abort the whole read.
                try { if (!reader.IsDBNull(3)) reply = JsonSerializer.Deserialize<AiWorkReply>(reader.GetString(3), Json); }
                catch (JsonException) { reply = new AiWorkReply(string.Empty, null, null, new Views.AiErrorNotice("저장된 답변을 읽을 수 없습니다.", "요청을 다시 보내 주세요.", ""), false, null, null); }
                // Column 1 holds the "O" text written by AddAiConversationTurn, and GetDateTime
                // parses it back.
                turns.Add(new AiConversationTurn(reader.GetString(0), reader.GetDateTime(1), reader.GetString(2), reply));
            }
            turns.Reverse();
            return turns;
        }
    }
    /// <summary>
    /// Removes every turn in the scope. The SQL matches none of Execute's patterns, so no
    /// MetadataChanged is raised.
    /// </summary>
    internal void ClearAiConversation(string scope) => Execute("DELETE FROM ai_conversation_turns WHERE scope=@p0", scope);
    /// <summary>
    /// Builds a key that ignores order and case for a set of paths. Each path is made full and
    /// upper-cased, the list is sorted ordinally and joined with newlines, and the result is hashed
    /// with SHA-256 into uppercase hex. Example: "b.txt","A.txt" and "a.txt","B.txt" in the same
    /// folder give the same key. A repeated path is kept, so it changes the hash.
    /// </summary>
    public static string AiScope(IEnumerable<string> paths)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", paths.Select(path => Path.GetFullPath(path).ToUpperInvariant()).OrderBy(path => path, StringComparer.Ordinal)))));
    /// <summary>
    /// Groups the run under the same scope key that AiHistoryFor computes. Two documents whose
    /// paths differ only by case make ToDictionary throw before anything is written.
    /// </summary>
    public void RecordAi(IReadOnlyList<DocumentData> documents, AiResult result, string prompt)
    {
        var arguments = new AiHistory { Scope = AiScope(documents.Select(d => d.Path)), Result = result, Prompt = prompt,
            Fingerprints = documents.ToDictionary(d => d.Path, d => d.Fingerprint, StringComparer.OrdinalIgnoreCase) };
        Execute("CREATE TABLE IF NOT EXISTS ai_runs211(id TEXT PRIMARY KEY,scope TEXT,value TEXT,created INTEGER);CREATE INDEX IF NOT EXISTS ai_runs_scope211 ON ai_runs211(scope,created)");
        // Uses positional VALUES, so the argument order must match the table's column order: id,
        // scope, value, created. created is Unix milliseconds and orders the history.
        Execute("INSERT INTO ai_runs211 VALUES(@p0,@p1,@p2,@p3)", arguments.Id, arguments.Scope, JsonSerializer.Serialize(arguments, Json), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
    /// <summary>
    /// Any ordering or casing of the same path set finds the same runs. Returns at most the 20
    /// newest runs, or an empty list when no run was ever recorded. Rows that deserialize to null
    /// are skipped.
    /// </summary>
    public List<AiHistory> AiHistoryFor(IEnumerable<string> paths)
    {
        string hash = AiScope(paths);
        lock (gate)
        {
            using var exists = Command("SELECT 1 FROM sqlite_schema WHERE name='ai_runs211'");
            if (exists.ExecuteScalar() is null) return [];
            using var select = Command("SELECT value FROM ai_runs211 WHERE scope=@p0 ORDER BY created DESC LIMIT 20", hash);
            using var reader = select.ExecuteReader();
            var results = new List<AiHistory>();
            while (reader.Read()) { if (JsonSerializer.Deserialize<AiHistory>(reader.GetString(0), Json) is { } item) results.Add(item); }
            return results;
        }
    }
    /// <summary>
    /// Opens another profile's explorer.db read-only with pooling off, so the file is not held open
    /// after disposal. All four reads share one deferred transaction, so they see a single
    /// consistent snapshot of the file.
    /// </summary>
    public static LegacyProfileData ReadLegacyProfile(string root)
    {
        string legacy = Path.Combine(root, "explorer.db");
        var result = new LegacyProfileData { Root = root, PhysicalPath = ShellInterop.FinalPath(legacy) };
        var builder = new SqliteConnectionStringBuilder { DataSource = legacy, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var read = connection.BeginTransaction(deferred: true);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = read; command.CommandText = "SELECT id,path,tags,note,role,favorite,grp,ord,extra FROM meta ORDER BY path";
            using var reader = command.ExecuteReader(); while (reader.Read()) result.Metadata.Add(ReadMeta(reader));
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = read; command.CommandText = "SELECT key,value FROM kv ORDER BY key";
            // The JsonDocument is disposed at the end of each row. Clone gives an element that
            // stays usable after that.
            using var reader = command.ExecuteReader(); while (reader.Read()) using (var value = JsonDocument.Parse(reader.GetString(1))) result.Preferences[reader.GetString(0)] = value.RootElement.Clone();
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = read; command.CommandText = "SELECT path,kind,opened FROM recent ORDER BY path";
            using var reader = command.ExecuteReader(); while (reader.Read()) result.Recent.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2)));
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = read; command.CommandText = "SELECT value FROM operations ORDER BY id";
            using var reader = command.ExecuteReader();
            while (reader.Read()) if (JsonSerializer.Deserialize<Operation>(reader.GetString(0), Json) is { } operation) result.Operations.Add(operation);
        }
        // Serializes everything read, plus the SHA-256 of api-key.bin if that file exists (an
        // empty string otherwise), then hashes that JSON. Identical legacy content gives an
        // identical Fingerprint, and MergeLegacyProfile builds a stable workspace id from its
        // first 16 characters.
        string fingerprint = JsonSerializer.Serialize(new { metadata = result.Metadata, preferences = result.Preferences, recent = result.Recent.Select(r => new { r.Path, r.Kind, r.Opened }), operations = result.Operations,
            key = File.Exists(Path.Combine(root, "api-key.bin")) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "api-key.bin")))) : "" }, Json);
        result.Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
        return result;
    }
    /// <summary>
    /// Merges a legacy profile into this store without overwriting current values. Metadata is
    /// combined field by field, preferences are merged only for known keys, recent rows keep the
    /// later timestamp, and operations are added only when their id is new.
    /// </summary>
    public void MergeLegacyProfile(LegacyProfileData source)
    {
        foreach (var item in source.Metadata)
        {
            // Returns the stored record for this path, or a new empty one, so the field rules
            // below work in both cases.
            var current = Metadata(item.Path, item.Id);
            // Tags are unioned case-insensitively, and the current spelling wins because it comes
            // first. Favorite is set if either side has it.
            current.Tags = current.Tags.Concat(item.Tags).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            current.Favorite |= item.Favorite;
            // The legacy note fills an empty note. Otherwise it is appended after a blank line and
            // a fixed heading, unless the current note already contains it. Example: "A" plus
            // legacy "B" gives "A", the heading, then "B"; merging "A" again leaves the note
            // unchanged.
            if (current.Note.Length == 0) current.Note = item.Note;
            else if (item.Note.Length > 0 && !current.Note.Contains(item.Note, StringComparison.Ordinal)) current.Note += "\n\n[기존 저장소 메모]\n" + item.Note;
            // Role, group and order are filled only when the current value is empty or zero.
            if (current.Role.Length == 0) current.Role = item.Role; if (current.FavoriteGroup.Length == 0) current.FavoriteGroup = item.FavoriteGroup;
            if (current.FavoriteOrder == 0) current.FavoriteOrder = item.FavoriteOrder;
            // TryAdd keeps the current value when both sides have the same Extra key.
            foreach (var pair in item.Extra) current.Extra.TryAdd(pair.Key, pair.Value);
            // SaveMeta normalizes the path and may assign a different Id.
            SaveMeta(current);
        }
        // Snapshot taken once before the loop. Keys added during the loop are not seen by it, and
        // keys filtered out by AllPreferences never appear in it.
        var existing = AllPreferences();
        foreach (var pair in source.Preferences)
            {
                // Skips keys with the "internal:" prefix and any key containing "secret" or "key"
                // (case ignored), so a key such as "apiKey" is never copied.
                if (pair.Key.StartsWith("internal:", StringComparison.Ordinal) || pair.Key.Contains("secret", StringComparison.OrdinalIgnoreCase) || pair.Key.Contains("key", StringComparison.OrdinalIgnoreCase)) continue;
                // A key the store lacks is copied as is. A key it already has is merged only for
                // the names handled below, and every other existing value is kept.
                if (!existing.ContainsKey(pair.Key)) Set(pair.Key, pair.Value);
                else if (pair.Key == "folderViews")
                {
                    // Starts from the legacy map and overlays the current entries. Current
                    // settings win conflicts, and folders known only to the legacy profile are
                    // added.
                    var merged = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(pair.Value.GetRawText(), Json) ?? new();
                    foreach (var entry in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(existing[pair.Key].GetRawText(), Json) ?? new()) merged[entry.Key] = entry.Value;
                    Set(pair.Key, merged);
                }
                else if (pair.Key == "tags") { var tags = Get<List<TagDefinition>>("tags", []); foreach (var tag in JsonSerializer.Deserialize<List<TagDefinition>>(pair.Value, Json) ?? []) if (!tags.Any(t => t.Name.Equals(tag.Name, StringComparison.OrdinalIgnoreCase))) tags.Add(tag); Set("tags", tags); }
                else if (pair.Key == "searches") { var presets = Get<List<SearchPreset>>("searches", []); foreach (var preset in JsonSerializer.Deserialize<List<SearchPreset>>(pair.Value, Json) ?? []) if (!presets.Any(p => JsonSerializer.Serialize(p, Json) == JsonSerializer.Serialize(preset, Json))) { string name = preset.Name; for (int suffix = 2; presets.Any(p => p.Name == preset.Name); suffix++) preset.Name = name + " (복구 " + suffix + ")"; presets.Add(preset); } Set("searches", presets); }
                else if (pair.Key == "workspace")
                {
                    // Acts only when the legacy workspace is not null and differs from the current
                    // one. Instead of replacing the current workspace, it stores the legacy one as
                    // an extra preset.
                    if (pair.Value.ValueKind != JsonValueKind.Null && pair.Value.GetRawText() != existing[pair.Key].GetRawText())
                    {
                        var session = JsonSerializer.Deserialize<FolderSession>(pair.Value, Json);
                        // The id comes from the profile fingerprint, so merging the same legacy
                        // profile again finds this id and adds nothing.
                        string id = "legacy-" + source.Fingerprint[..16]; var presets = new WorkspaceService(this).List();
                        if (session is not null && !presets.Any(p => p.Id == id))
                        { presets.Add(new() { Id = id, Name = "복구 작업환경 " + (presets.Count + 1), Layout = session }); Set("workspaces", presets); }
                    }
                }
                else if (pair.Key == "indexFolders026")
                { var folders = Get<List<IndexFolderDefinition>>("indexFolders026", []); foreach (var old in JsonSerializer.Deserialize<List<IndexFolderDefinition>>(pair.Value, Json) ?? []) if (!string.IsNullOrWhiteSpace(old.Path) && !folders.Any(f => SameFullPath(f.Path, old.Path))) folders.Add(old.Copy()); Set("indexFolders026", folders); }
                else if (pair.Key == "workspaces")
                { var presets = new WorkspaceService(this).List(); foreach (var old in JsonSerializer.Deserialize<List<WorkspacePreset>>(pair.Value, Json) ?? []) if (!presets.Any(p => p.Id == old.Id)) presets.Add(old); Set("workspaces", presets); }
            }
        // On a path conflict, the later opened time wins and the current kind is kept.
        foreach (var r in source.Recent) Execute("INSERT INTO recent(path,kind,opened) VALUES(@p0,@p1,@p2) ON CONFLICT(path) DO UPDATE SET opened=MAX(opened,excluded.opened)", r.Path, r.Kind, r.Opened);
        // An existing operation with the same id is left untouched. Each insert raises
        // MetadataChanged because the SQL contains "INTO operations".
        foreach (var op in source.Operations) Execute("INSERT OR IGNORE INTO operations(id,value,created) VALUES(@p0,@p1,@p2)", op.Id, JsonSerializer.Serialize(op, Json), new DateTimeOffset(op.CreatedUtc).ToUnixTimeMilliseconds());
    }
    /// <summary>
    /// Returns every kv entry except "internal:" keys and keys containing "key" or "secret" (case
    /// ignored). Each value is parsed and cloned.
    /// </summary>
    public Dictionary<string, JsonElement> AllPreferences() { lock (gate) { using var c = Command("SELECT key,value FROM kv"); using var r = c.ExecuteReader(); var result = new Dictionary<string, JsonElement>(); while (r.Read()) { string key = r.GetString(0); if (key.StartsWith("internal:", StringComparison.Ordinal) || key.Contains("key", StringComparison.OrdinalIgnoreCase) || key.Contains("secret", StringComparison.OrdinalIgnoreCase)) continue; using var document = JsonDocument.Parse(r.GetString(1)); result[key] = document.RootElement.Clone(); } return result; } }
    /// <summary>
    /// Writes a version 2 backup: all metadata, the filtered preferences, and up to 200 recent
    /// paths from RecentPaths, indented.
    /// </summary>
    public string ExportMetadata() => JsonSerializer.Serialize(new { version = 2, metadata = AllMeta(), preferences = AllPreferences(), recent = RecentPaths() }, new JsonSerializerOptions(Json) { WriteIndented = true });
    /// <summary>
    /// Accepts only version 1 or 2 and throws otherwise. GetProperty also throws when "version" is
    /// missing. Returns the number of metadata entries saved.
    /// </summary>
    public int ImportMetadata(string json)
    {
        using var document = JsonDocument.Parse(json);
        int version = document.RootElement.GetProperty("version").GetInt32();
        if (version is not 1 and not 2) throw new InvalidDataException("지원하지 않는 백업 형식입니다.");
        var source = document.RootElement; int imported = 0;
        // Only rooted, non-blank paths are imported. A path that exists on disk takes its id from
        // ShellInterop.Identity. A missing path keeps its id or falls back to "path:" plus the
        // upper-cased full path. SaveMeta uses this id only to find a matching row, then stores
        // its own derived id.
        if (source.TryGetProperty("metadata", out var meta)) foreach (var item in JsonSerializer.Deserialize<List<Metadata>>(meta, Json) ?? []) if (!string.IsNullOrWhiteSpace(item.Path) && Path.IsPathRooted(item.Path))
        {
            if (File.Exists(item.Path) || Directory.Exists(item.Path)) item.Id = ShellInterop.Identity(item.Path);
            else if (item.Id.Length == 0) item.Id = "path:" + Path.GetFullPath(item.Path).ToUpperInvariant();
            SaveMeta(item); imported++;
        }
        // For version 2, every preference whose name lacks "key" and "secret" overwrites the
        // current value.
        if (version == 2 && source.TryGetProperty("preferences", out var prefs)) foreach (var pair in prefs.EnumerateObject()) if (!pair.Name.Contains("key", StringComparison.OrdinalIgnoreCase) && !pair.Name.Contains("secret", StringComparison.OrdinalIgnoreCase)) Set(pair.Name, pair.Value);
        // Top-level tags and searches, in either version, replace the whole stored list rather
        // than merging into it.
        if (source.TryGetProperty("tags", out var tags)) Set("tags", JsonSerializer.Deserialize<List<TagDefinition>>(tags, Json) ?? []);
        if (source.TryGetProperty("searches", out var searches)) Set("searches", JsonSerializer.Deserialize<List<SearchPreset>>(searches, Json) ?? []);
        // Each rooted path is recorded as a folder or a file based on what exists now, and is
        // stamped with the import time.
        if (version == 2 && source.TryGetProperty("recent", out var recent)) foreach (string path in JsonSerializer.Deserialize<List<string>>(recent) ?? []) if (Path.IsPathRooted(path)) Recent(path, Directory.Exists(path) ? "folder" : "file");
        return imported;
    }
    /// <summary>
    /// A missing key or a stored JSON null returns fallback. A value that does not fit T throws
    /// JsonException.
    /// </summary>
    public T Get<T>(string key, T fallback)
    {
        lock (gate) { using var c = Command("SELECT value FROM kv WHERE key=@p0", key); var s = c.ExecuteScalar() as string; return s == null ? fallback : JsonSerializer.Deserialize<T>(s, Json) ?? fallback; }
    }
    /// <summary>
    /// Upserts the value as JSON. The "INTO kv" text makes Execute raise MetadataChanged.
    /// </summary>
    public void Set<T>(string key, T value) => Execute("INSERT OR REPLACE INTO kv VALUES(@p0,@p1)", key, JsonSerializer.Serialize(value, Json));
    /// <summary>
    /// Runs several writes as one step under the lock, so no other write falls between them.
    /// </summary>
    public void Save(Action<Store> update) { lock (gate) update(this); }
    /// <summary>
    /// Normalizes the path and never returns null. When nothing is stored, the result is a new
    /// record with a path-derived id.
    /// </summary>
    public Metadata Metadata(string path, string identity) => ReadPathMetadata(path, identity);
    /// <summary>
    /// Expects the column order id, path, tags, note, role, favorite, grp, ord, extra, which every
    /// meta SELECT here uses. Tags or extra that deserialize to null become empty collections.
    /// </summary>
    private static Metadata ReadMeta(SqliteDataReader r)
    {
        return new Metadata { Id = r.GetString(0), Path = r.GetString(1), Tags = JsonSerializer.Deserialize<List<string>>(r.GetString(2), Json) ?? new(), Note = r.GetString(3), Role = r.GetString(4), Favorite = r.GetInt32(5) != 0, FavoriteGroup = r.GetString(6), FavoriteOrder = r.GetInt64(7), Extra = JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(8), Json) ?? new() };
    }
    public void SaveMeta(Metadata metadata) => SavePathMetadata(metadata);
    /// <summary>
    /// Orders by favorite group, then order within the group, then path.
    /// </summary>
    public List<Metadata> AllMeta()
    {
        lock (gate)
        {
            using var c = Command("SELECT id,path,tags,note,role,favorite,grp,ord,extra FROM meta ORDER BY grp,ord,path");
            using var r = c.ExecuteReader();
            var results = new List<Metadata>();
            while (r.Read()) results.Add(ReadMeta(r));
            return results;
        }
    }
    public void Relocate(string from, string to, bool copy) => RelocatePathMetadata(from, to, copy);
    /// <summary>
    /// Upserts the path with the current time, then prunes the table to the 300 newest rows.
    /// RecentPaths returns at most 200 of them. Neither statement raises MetadataChanged.
    /// </summary>
    public void Recent(string p, string kind) { Execute("INSERT OR REPLACE INTO recent VALUES(@p0,@p1,@p2)", p, kind, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); Execute("DELETE FROM recent WHERE path NOT IN(SELECT path FROM recent ORDER BY opened DESC LIMIT 300)"); }
    public List<string> RecentPaths() { lock (gate) { using var c = Command("SELECT path FROM recent ORDER BY opened DESC LIMIT 200"); using var r = c.ExecuteReader(); var result = new List<string>(); while (r.Read()) result.Add(r.GetString(0)); return result; } }
    public void SaveDocument(DocumentData d) => SaveIndexedDocument(d);

    /// <summary>
    /// Reads through its own read-only connection without taking gate. Returns null when no row has
    /// exactly this path, compared with the default case-sensitive collation.
    /// </summary>
    public DocumentData? CachedDocument(string p)
    {
        using var c = SearchConnection();
        using var command = c.CreateCommand();
        command.CommandText = "SELECT path,fingerprint,segments,status,error FROM docs WHERE path=@path";
        command.Parameters.AddWithValue("@path", p);
        using var r = command.ExecuteReader();
        return r.Read() ? ReadDocument(r) : null;
    }

    private static DocumentData ReadDocument(SqliteDataReader r) => new()
    {
        Path = r.GetString(0),
        Fingerprint = r.GetString(1),
        Segments = JsonSerializer.Deserialize<List<Core.Segment>>(r.GetString(2), Json) ?? new(),
        Status = r.GetString(3),
        Error = r.GetString(4)
    };

    /// <summary>
    /// Reads docs through the shared connection under gate and filters by root in memory. Example
    /// with root "C:\Data\" trimmed to "C:\Data": "C:\Data" and "C:\Data\a.txt" are kept, while
    /// "C:\Database\x" is dropped because the separator must follow the root.
    /// </summary>
    public List<DocumentData> Documents(string? root = null)
    {
        if (root != null) root = Path.TrimEndingDirectorySeparator(root);
        lock(gate)
        {
            using var c=Command("SELECT path,fingerprint,segments,status,error FROM docs");using var r=c.ExecuteReader();
            var result=new List<DocumentData>();
            while(r.Read()){var d=ReadDocument(r);if(root!=null&&!Same(d.Path,root)&&!d.Path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))continue;result.Add(d);}
            return result;
        }
    }

    /// <summary>
    /// Deletes only the row with exactly this path and raises no MetadataChanged.
    /// </summary>
    public void RemoveDocument(string p) => Execute("DELETE FROM docs WHERE path=@p0", p);
    /// <summary>
    /// Keeps one row per path and kind, replacing the previous one. The document fingerprint is
    /// stored next to the result.
    /// </summary>
    public void SaveSummary(string p, string kind, string fingerprint, AiResult value) => Execute("INSERT OR REPLACE INTO summaries(path,kind,fingerprint,value) VALUES(@p0,@p1,@p2,@p3)", p, kind, fingerprint, JsonSerializer.Serialize(value, Json));
    /// <summary>
    /// Returns null when nothing is stored. A stored result is returned even when the caller's
    /// fingerprint differs, but Stale is then set to true.
    /// </summary>
    public AiResult? Summary(string p, string fingerprint, string kind = "summary") { lock (gate) { using var c = Command("SELECT fingerprint,value FROM summaries WHERE path=@p0 AND kind=@p1", p, kind); using var r = c.ExecuteReader(); if (!r.Read()) return null; var v = JsonSerializer.Deserialize<AiResult>(r.GetString(1), Json); if (v != null) v.Stale = r.GetString(0) != fingerprint; return v; } }
    /// <summary>
    /// Upserts by id. created is derived from CreatedUtc and orders Operations.
    /// </summary>
    public void SaveOperation(Operation operation) => Execute("INSERT OR REPLACE INTO operations(id,value,created) VALUES(@p0,@p1,@p2)", operation.Id, JsonSerializer.Serialize(operation, Json), new DateTimeOffset(operation.CreatedUtc).ToUnixTimeMilliseconds());
    /// <summary>
    /// Returns at most the 100 newest operations. Rows that deserialize to null are skipped.
    /// </summary>
    public List<Operation> Operations() { lock (gate) { using var c = Command("SELECT value FROM operations ORDER BY created DESC LIMIT 100"); using var r = c.ExecuteReader(); var result = new List<Operation>(); while (r.Read()) { var v = JsonSerializer.Deserialize<Operation>(r.GetString(0), Json); if (v != null) result.Add(v); } return result; } }
    /// <summary>
    /// Holding the lock means the connection is not closed while a locked command is running.
    /// </summary>
    public void Dispose() { lock (gate) db.Dispose(); }
    /// <summary>
    /// Raised synchronously on the writing thread after the write finishes and gate is released.
    /// </summary>
    public event Action? MetadataChanged;
    /// <summary>
    /// Reads, transforms and writes one kv value inside a single transaction while holding gate, so
    /// no other write can fall between the read and the write. If update throws, the transaction is
    /// disposed without commit, nothing is written and no event fires.
    /// </summary>
    public T UpdateValue<T>(string key, T fallback, Func<T, T> update)
    {
        T value;
        lock (gate)
        {
            // With deferred set to false, the write lock is taken at BEGIN rather than at the
            // first write.
            using var transaction = db.BeginTransaction(deferred: false);
            using (var read = Command("SELECT value FROM kv WHERE key=@p0", key))
            {
                read.Transaction = transaction;
                string? json = read.ExecuteScalar() as string;
                var current = json == null ? fallback : JsonSerializer.Deserialize<T>(json, Json) ?? fallback;
                value = update(current);
                using var write = Command("INSERT OR REPLACE INTO kv VALUES(@p0,@p1)", key, JsonSerializer.Serialize(value, Json));
                write.Transaction = transaction;
                write.ExecuteNonQuery();
                transaction.Commit();
            }
        }
        MetadataChanged?.Invoke();
        return value;
    }
    /// <summary>
    /// Compares full paths with trailing separators trimmed and case ignored, so "C:\A\" equals
    /// "c:\a". If GetFullPath throws, it falls back to comparing the raw strings
    /// case-insensitively.
    /// </summary>
    internal static bool SameFullPath(string a, string b) { try { return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase); } catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); } }
    /// <summary>
    /// Writes through a new read-write connection with a private cache instead of the shared one.
    /// The body is the segment texts joined with newlines, and name is the file name. No
    /// MetadataChanged is raised.
    /// </summary>
    private void SaveIndexedDocument(DocumentData document)
    {
        var body = string.Join("\n", document.Segments.Select(s => s.Text));
        var segments = JsonSerializer.Serialize(document.Segments, Json);
        using var largeConnection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(Root, "explorer.db"),
            Mode = SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private
        }.ToString());
        largeConnection.Open();
        SearchCache.Attach(largeConnection, Root, false);
        using var command = largeConnection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO docs(path,name,fingerprint,body,segments,status,error) VALUES(@path,@name,@fingerprint,@body,@segments,@status,@error)";
        command.Parameters.AddWithValue("@path", document.Path);
        command.Parameters.AddWithValue("@name", Path.GetFileName(document.Path));
        command.Parameters.AddWithValue("@fingerprint", document.Fingerprint);
        command.Parameters.AddWithValue("@body", body);
        command.Parameters.AddWithValue("@segments", segments);
        command.Parameters.AddWithValue("@status", document.Status);
        command.Parameters.AddWithValue("@error", document.Error);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// "WHERE 1=1" lets RootFilter always append "AND ...". Cancellation interrupts the running
    /// command through Cancel and is also checked on every row.
    /// </summary>
    public List<(string Path, string Status, string Error)> DocumentStatuses(string root, CancellationToken token = default)
    {
        using var connection = SearchConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT path,status,error FROM docs WHERE 1=1";
        RootFilter(command, root);
        using var _ = token.Register(command.Cancel);
        using var reader = command.ExecuteReader();
        var result = new List<(string, string, string)>();
        while (reader.Read()) { token.ThrowIfCancellationRequested(); result.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2))); }
        return result;
    }
    /// <summary>
    /// This is an iterator, so the connection opens only when enumeration starts. It stays open
    /// until enumeration ends or the enumerator is disposed.
    /// </summary>
    public IEnumerable<(string Path, string Fingerprint, string Status)> DocumentStamps(string root, CancellationToken token)
    {
        using var connection = SearchConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT path,fingerprint,status FROM docs WHERE 1=1";
        RootFilter(command, root);
        using var _ = token.Register(command.Cancel);
        using var reader = command.ExecuteReader();
        while (reader.Read()) { token.ThrowIfCancellationRequested(); yield return (reader.GetString(0), reader.GetString(1), reader.GetString(2)); }
    }

    /// <summary>
    /// Returns direct children only. For "C:\Data" the prefix is "C:\Data\" and the upper bound
    /// "C:\Data]", because ']' is the character after '\', so the range covers every path starting
    /// with the prefix. The instr test then drops deeper paths: "C:\Data\sub" is kept,
    /// "C:\Data\sub\b.txt" is not, and the folder itself falls below the range.
    /// </summary>
    public List<Metadata> FolderMetadata(string folder)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)), prefix = full.EndsWith('\\') ? full : full + "\\", upper = prefix[..^1] + "]";
        lock (gate)
        {
            using var c = Command("SELECT id,path,tags,note,role,favorite,grp,ord,extra FROM meta WHERE path COLLATE NOCASE >= @p0 AND path COLLATE NOCASE < @p1 AND instr(substr(path,length(@p0)+1),'\\')=0 ORDER BY rowid", prefix, upper);
            using var r = c.ExecuteReader();
            var result = new List<Metadata>();
            while (r.Read()) result.Add(ReadMeta(r));
            return result;
        }
    }
    /// <summary>
    /// Matches the path itself and everything under it, case-insensitively. Example for "C:\A":
    /// "C:\A" and "c:\a\b.txt" match, but "C:\AB" does not, because the prefix ends with a
    /// separator.
    /// </summary>
    private List<Metadata> RelocationMetadata(string from)
    {
        string prefix = from.TrimEnd('\\') + "\\";
        lock (gate)
        {
            using var c = Command("SELECT id,path,tags,note,role,favorite,grp,ord,extra FROM meta WHERE path=@p0 COLLATE NOCASE OR substr(path,1,length(@p1))=@p1 COLLATE NOCASE", from, prefix);
            using var r = c.ExecuteReader();
            var result = new List<Metadata>();
            while (r.Read()) result.Add(ReadMeta(r));
            return result;
        }
    }
    /// <summary>
    /// Canonical stored form: a full path with the trailing separator trimmed, except on a drive
    /// root. Case is preserved.
    /// </summary>
    private static string MetadataPath(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    /// <summary>
    /// Hashes the upper-cased path, so every casing of a path maps to the same id.
    /// </summary>
    private static string MetadataPathId(string path) => "path:v2:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
    private static bool SameMetadataPath(string a, string b) => string.Equals(MetadataPath(a), MetadataPath(b), StringComparison.OrdinalIgnoreCase);
    private SqliteCommand MetadataCommand(SqliteTransaction? transaction, string sql, params object[] values)
    {
        var command = Command(sql, values);
        command.Transaction = transaction;
        return command;
    }
    /// <summary>
    /// First looks for rows whose path matches ignoring case. It prefers the path-derived id, then
    /// the given identity, then the newest rowid. Failing that, it checks rows holding either id
    /// and compares normalized paths in code, which catches stored paths whose text differs. The
    /// caller must hold gate, and passes its transaction when inside one.
    /// </summary>
    private Metadata? FindPathMetadata(string path, string identity, SqliteTransaction? transaction = null)
    {
        string pathId = MetadataPathId(path);
        using (var exact = MetadataCommand(transaction, "SELECT id,path,tags,note,role,favorite,grp,ord,extra FROM meta WHERE path=@p0 COLLATE NOCASE ORDER BY CASE WHEN id=@p1 THEN 0 WHEN id=@p2 THEN 1 ELSE 2 END,rowid DESC LIMIT 1", path, pathId, identity))
        using (var reader = exact.ExecuteReader()) if (reader.Read()) return ReadMeta(reader);
        using var candidates = MetadataCommand(transaction, "SELECT id,path,tags,note,role,favorite,grp,ord,extra FROM meta WHERE id=@p0 OR id=@p1", pathId, identity);
        using var found = candidates.ExecuteReader();
        while (found.Read()) { var item = ReadMeta(found); if (SameMetadataPath(item.Path, path)) return item; }
        return null;
    }
    /// <summary>
    /// Always returns a record whose Path is the normalized form. A new record carries the
    /// path-derived id and default fields.
    /// </summary>
    private Metadata ReadPathMetadata(string path, string identity)
    {
        path = MetadataPath(path);
        lock (gate)
        {
            var found = FindPathMetadata(path, identity) ?? new Metadata { Id = MetadataPathId(path), Path = path };
            found.Path = path;
            return found;
        }
    }
    /// <summary>
    /// Normalizes the path. Tags are trimmed, empty ones dropped, duplicates removed
    /// case-insensitively keeping the first spelling, and the list capped at 100. The upsert and
    /// all cleanup deletes run in one transaction, so readers never see two rows for one path.
    /// </summary>
    private void SavePathMetadata(Metadata metadata, string? movedId = null, string? movedPath = null)
    {
        string path = MetadataPath(metadata.Path);
        metadata.Path = path;
        metadata.Tags = metadata.Tags.Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        lock (gate)
        {
            using var transaction = db.BeginTransaction();
            var existing = FindPathMetadata(path, metadata.Id, transaction);
            string pathId = MetadataPathId(path);
            // If the path-derived id is already held by a row for another path, it reuses this
            // path's existing "path:v2:" id, or else appends a new GUID to make the id unique.
            using (var occupied = MetadataCommand(transaction, "SELECT path FROM meta WHERE id=@p0", pathId))
                if (occupied.ExecuteScalar() is string occupant && !SameMetadataPath(occupant, path))
                    pathId = (existing?.Id.StartsWith("path:v2:", StringComparison.Ordinal) == true ? existing.Id : pathId + ":" + Guid.NewGuid().ToString("N"));
            using (var insert = MetadataCommand(transaction, "INSERT OR REPLACE INTO meta(id,path,tags,note,role,favorite,grp,ord,extra) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)",
                pathId, path, JsonSerializer.Serialize(metadata.Tags, Json), metadata.Note, metadata.Role,
                metadata.Favorite ? 1 : 0, metadata.FavoriteGroup, metadata.FavoriteOrder, JsonSerializer.Serialize(metadata.Extra, Json)))
                insert.ExecuteNonQuery();
            // Leaves at most one row whose path equals this path ignoring case.
            using (var removeDuplicates = MetadataCommand(transaction, "DELETE FROM meta WHERE path=@p0 COLLATE NOCASE AND id<>@p1", path, pathId))
                removeDuplicates.ExecuteNonQuery();
            // Catches an older row whose text differs from the path but normalizes to it, such as
            // one with a trailing separator, which the NOCASE delete above misses.
            if (existing != null && existing.Id != pathId && SameMetadataPath(existing.Path, path))
                using (var removeExisting = MetadataCommand(transaction, "DELETE FROM meta WHERE id=@p0 AND path=@p1", existing.Id, existing.Path))
                    removeExisting.ExecuteNonQuery();
            // On a move, deletes the source row, unless the source normalizes to the same path.
            if (movedId != null && movedPath != null && !SameMetadataPath(movedPath, path))
                using (var remove = MetadataCommand(transaction, "DELETE FROM meta WHERE id=@p0 AND path=@p1 COLLATE NOCASE", movedId, movedPath))
                    remove.ExecuteNonQuery();
            transaction.Commit();
            metadata.Id = pathId;
        }
        // Raised after commit, outside the lock.
        MetadataChanged?.Invoke();
    }
    /// <summary>
    /// Maps each row under from to the same relative place under to. A target outside to, or one
    /// that does not exist on disk, is skipped. Example: from "C:\A" to "D:\B" maps "C:\A\x\y.txt"
    /// to "D:\B\x\y.txt", and "C:\A" itself (relative ".") to "D:\B".
    /// </summary>
    private void RelocatePathMetadata(string from, string to, bool copy)
    {
        from = MetadataPath(from);
        to = MetadataPath(to);
        foreach (var item in RelocationMetadata(from))
        {
            string oldId = item.Id, oldPath = item.Path;
            string relative = Path.GetRelativePath(from, MetadataPath(oldPath));
            string target = relative == "." ? to : Path.Combine(to, relative);
            if (!FileService.Inside(to, target) || (!File.Exists(target) && !Directory.Exists(target))) continue;
            // A copy brings tags, note, role and extras from the source, but keeps the target's
            // own favorite state: the target's existing values, or false, "" and 0 when it has
            // none.
            if (copy)
            {
                var existing = ReadPathMetadata(target, "");
                item.Favorite = existing.Favorite;
                item.FavoriteGroup = existing.FavoriteGroup;
                item.FavoriteOrder = existing.FavoriteOrder;
            }
            item.Path = target;
            // A move passes the old id and path, so the source row is deleted in the same
            // transaction as the new row is written.
            SavePathMetadata(item, copy ? null : oldId, copy ? null : oldPath);
        }
        // Only docs and summaries rows whose path equals from or to exactly are cleared. The
        // source is cleared only on a move, and the target in both cases.
        if (!copy) { Execute("DELETE FROM docs WHERE path=@p0", from); Execute("DELETE FROM summaries WHERE path=@p0", from); }
        Execute("DELETE FROM docs WHERE path=@p0", to); Execute("DELETE FROM summaries WHERE path=@p0", to);
    }
    /// <summary>
    /// Opens a new read-only, private-cache connection on every call, and the caller must dispose
    /// it. It does not take gate. WAL lets it read while the shared connection writes.
    /// </summary>
    private SqliteConnection SearchConnection()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Root, "explorer.db"), Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Private }.ToString());
        connection.Open();
        SearchCache.Attach(connection, Root, true);
        return connection;
    }
    /// <summary>
    /// Full-text matches on the query converted by SearchCommandLine.FtsQuery, joined to docs by
    /// path and narrowed by root through the "c." alias. No ORDER BY is applied. This is an
    /// iterator, so nothing runs until enumeration starts.
    /// </summary>
    public IEnumerable<DocumentData> SearchCandidates(string query, string root, CancellationToken token)
    {
        using var connection = SearchConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT c.path,c.fingerprint,c.segments,c.status,c.error FROM fts f JOIN docs c ON c.path=f.path WHERE fts MATCH @query";
        command.Parameters.AddWithValue("@query", SearchCommandLine.FtsQuery(query));
        RootFilter(command, root, "c.");
        using var _ = token.Register(command.Cancel);
        using var reader = command.ExecuteReader();
        while (reader.Read()) { token.ThrowIfCancellationRequested(); yield return ReadDocument(reader); }
    }
    private static void RootFilter(SqliteCommand command, string root, string alias = "")
    {
        if (string.IsNullOrWhiteSpace(root)) return;
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        command.CommandText += $" AND ({alias}path=@root COLLATE NOCASE OR substr({alias}path,1,length(@prefix))=@prefix COLLATE NOCASE)";
        command.Parameters.AddWithValue("@root", root);
        command.Parameters.AddWithValue("@prefix", root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar);
    }
}
