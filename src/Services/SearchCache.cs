/*
 * Moves the docs search table out of the main profile database into a separate search.db attached
 * as indexcache. Initialize serializes the work per root folder across processes with a named
 * mutex, attaches the file, and creates the target table. If main.docs still exists, it snapshots
 * the profile, copies every row, checks that each source row has an identical copy, drops the old
 * table, confirms the user data fingerprint is unchanged, and compacts the main file.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace AIExplorer.Services;

public static class SearchCache
{
    public const string FileName = "search.db";
    public const string Schema = "CREATE TABLE IF NOT EXISTS indexcache.docs(path TEXT PRIMARY KEY,name TEXT,fingerprint TEXT,body TEXT,segments TEXT,status TEXT,error TEXT)";
    /// <summary>
    /// The full-text table that Store.SearchCandidates queries, kept in step with docs by
    /// triggers; an insert first drops the path's old row, which also covers INSERT OR REPLACE.
    /// </summary>
    const string Fts = "CREATE VIRTUAL TABLE indexcache.fts USING fts5(path UNINDEXED,name,body);" +
        "CREATE TRIGGER indexcache.docs_fts_insert AFTER INSERT ON docs BEGIN DELETE FROM fts WHERE path=new.path; INSERT INTO fts(path,name,body) VALUES(new.path,new.name,new.body); END;" +
        "CREATE TRIGGER indexcache.docs_fts_update AFTER UPDATE ON docs BEGIN DELETE FROM fts WHERE path=old.path; INSERT INTO fts(path,name,body) VALUES(new.path,new.name,new.body); END;" +
        "CREATE TRIGGER indexcache.docs_fts_delete AFTER DELETE ON docs BEGIN DELETE FROM fts WHERE path=old.path; END;" +
        "INSERT INTO indexcache.fts(path,name,body) SELECT path,name,body FROM indexcache.docs";

    static void Sql(SqliteConnection db, string sql)
    {
        using var command = db.CreateCommand(); command.CommandText = sql; command.CommandTimeout = 180; command.ExecuteNonQuery();
    }

    public static void Attach(SqliteConnection db, string root, bool readOnly = false)
    {
        using (var list = db.CreateCommand())
        {
            list.CommandText = "PRAGMA database_list";
            using var reader = list.ExecuteReader();
            while (reader.Read()) if (reader.GetString(1) == "indexcache") return;
        }
        using var command = db.CreateCommand();
        command.CommandText = "ATTACH DATABASE @path AS indexcache";
        command.Parameters.AddWithValue("@path", Path.Combine(root, FileName));
        command.ExecuteNonQuery();
    }

    public static void Initialize(SqliteConnection db, string root)
    {
        var normalized = Path.GetFullPath(root).ToUpperInvariant();
        // The root is normalized and upper-cased before hashing, so different spellings of the
        // same folder share one mutex; the name uses the first 24 hex characters.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).Substring(0, 24);
        using var gate = new Mutex(false, @"Local\AIExplorer.SearchCache211." + fingerprint);
        var acquired = false;
        try
        {
            try { acquired = gate.WaitOne(TimeSpan.FromMinutes(5)); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException("다른 창에서 검색 DB를 준비하고 있습니다.");
            Attach(db, root);
            Sql(db, "PRAGMA indexcache.journal_mode=WAL;PRAGMA indexcache.busy_timeout=10000;" + Schema);
            using (var fts = db.CreateCommand())
            {
                fts.CommandText = "SELECT count(*) FROM indexcache.sqlite_schema WHERE name='fts'";
                if (Convert.ToInt64(fts.ExecuteScalar()) == 0) Sql(db, Fts);
            }
            // Once main.docs has been dropped, later calls stop here after the schema setup.
            if (!ProfileDatabase.HasTable(db, "docs")) return;
            ProfilePersistence.Snapshot(root, "before-search-separation", null);
            Sql(db, "INSERT OR REPLACE INTO indexcache.docs SELECT path,name,fingerprint,body,segments,status,error FROM main.docs");
            using (var check = db.CreateCommand())
            {
                check.CommandTimeout = 180;
                // IS comparisons treat two NULLs as equal, so rows with null columns still count
                // as matched; any unmatched row aborts before the drop.
                check.CommandText = "SELECT count(*) FROM main.docs s WHERE NOT EXISTS(SELECT 1 FROM indexcache.docs d WHERE d.path=s.path AND d.name IS s.name AND d.fingerprint IS s.fingerprint AND d.body IS s.body AND d.segments IS s.segments AND d.status IS s.status AND d.error IS s.error)";
                if (Convert.ToInt64(check.ExecuteScalar()) != 0)
                    throw new InvalidDataException("검색 데이터 이관 확인에 실패했습니다.");
            }
            var before = ProfileDatabase.UserFingerprint(db, null);
            Sql(db, "DROP TABLE main.docs");
            // The fingerprint comparison detects any change to user data caused by dropping the
            // table.
            if (before != ProfileDatabase.UserFingerprint(db, null)) throw new InvalidDataException("검색 데이터 분리 중 사용자 정보가 변경되었습니다.");
            // VACUUM reclaims the space freed by the drop, and the checkpoint then truncates the
            // WAL file.
            Sql(db, "VACUUM main");
            Sql(db, "PRAGMA main.wal_checkpoint(TRUNCATE)");
        }
        finally { if (acquired) gate.ReleaseMutex(); }
    }
}
