/*
 * Copies a SQLite profile database into a new file table by table and proves the copy matches by
 * comparing content hashes. Tables lists the user tables in name order, leaving out SQLite's own
 * tables and docs. UserFingerprint hashes each table's name and its rows in primary-key order.
 * CopyUserDatabase recreates the schema, rows, indexes and triggers inside one target transaction,
 * then compares the fingerprints of source and copy and runs quick_check. All source reads go
 * through one deferred transaction, so the rows copied and the rows hashed come from the same
 * database state.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIExplorer.Services;

public static class ProfileDatabase
{
    /// <summary>
    /// Doubles any embedded double quote and wraps the whole name in quotes so it is read as an
    /// identifier, e.g. a"b becomes "a""b".
    /// </summary>
    static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Name order gives fingerprints a fixed table order, and docs is skipped here so it is neither
    /// hashed nor copied. Microsoft.Data.Sqlite rejects commands run without the open transaction,
    /// so callers inside one must pass tx.
    /// </summary>
    static List<(string Name, string Sql)> Tables(SqliteConnection db, SqliteTransaction? tx = null)
    {
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT name,sql FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%' AND name<>'docs' ORDER BY name";
        using var r = c.ExecuteReader();
        var result = new List<(string, string)>();
        while (r.Read()) result.Add((r.GetString(0), r.GetString(1)));
        return result;
    }
    public static string UserFingerprint(SqliteConnection db, SqliteTransaction? tx = null)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each piece ends in a newline, so a table name and the rows after it cannot run together
        // into the same bytes.
        void Add(string value) => hash.AppendData(Encoding.UTF8.GetBytes(value + "\n"));
        foreach (var (name, sql) in Tables(db, tx))
        {
            Add(name);
            var primaryKeyColumns = new List<string>();
            using (var info = db.CreateCommand())
            {
                info.Transaction = tx;
                info.CommandText = "PRAGMA table_info(" + Quote(name) + ")";
                using var r = info.ExecuteReader();
                var primaryKey = new List<(int Position, string Column)>();
                while (r.Read())
                {
                    // Every column is collected first as the fallback ordering for tables without
                    // a declared primary key.
                    primaryKeyColumns.Add(r.GetString(1));
                    // Column 5 of table_info is the column's position in the primary key, or 0
                    // when it is not part of the key.
                    if (r.GetInt32(5) > 0) primaryKey.Add((r.GetInt32(5), r.GetString(1)));
                }
                // For a table (id, a, b) declared with PRIMARY KEY(b, id), b has position 1 and id
                // position 2, giving ORDER BY "b","id".
                if (primaryKey.Count > 0) primaryKeyColumns = primaryKey.OrderBy(k => k.Position).Select(k => k.Column).ToList();
            }
            using var q = db.CreateCommand();
            q.Transaction = tx;
            q.CommandText = "SELECT * FROM " + Quote(name) + (primaryKeyColumns.Count > 0
                ? " ORDER BY " + string.Join(",", primaryKeyColumns.Select(Quote)) : "");
            using var rows = q.ExecuteReader();
            while (rows.Read())
            {
                var values = new object?[rows.FieldCount];
                // Each row becomes a JSON array in SELECT * column order, with database nulls
                // written as null.
                for (var i = 0; i < values.Length; i++) values[i] = rows.IsDBNull(i) ? null : rows.GetValue(i);
                Add(JsonSerializer.Serialize(values));
            }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
    public static void CopyUserDatabase(string source, string destination)
    {
        // Refuses an existing destination so rows are never added to an older file.
        if (File.Exists(destination)) throw new IOException("백업 대상 파일이 이미 있습니다.");
        // With pooling off, disposing the connections closes the files instead of keeping them
        // open in a pool.
        var read = new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var sourceConnection = new SqliteConnection(read.ToString());
        sourceConnection.Open();
        using var sourceTransaction = sourceConnection.BeginTransaction(deferred: true);
        var write = new SqliteConnectionStringBuilder { DataSource = destination, Pooling = false };
        using var target = new SqliteConnection(write.ToString());
        target.Open();
        // DELETE journal mode removes the rollback journal at commit, so the finished copy is a
        // single file with no -wal sidecar.
        using (var c = target.CreateCommand()) { c.CommandText = "PRAGMA journal_mode=DELETE"; c.ExecuteNonQuery(); }
        using var targetTransaction = target.BeginTransaction();
        foreach (var table in Tables(sourceConnection, sourceTransaction))
        {
            using (var c = target.CreateCommand())
            {
                c.Transaction = targetTransaction;
                // Replays the source's own CREATE TABLE text, so the target columns match the
                // source in the same order.
                c.CommandText = table.Sql;
                c.ExecuteNonQuery();
            }
            using var select = sourceConnection.CreateCommand();
            select.Transaction = sourceTransaction;
            select.CommandText = "SELECT * FROM " + Quote(table.Name);
            using var rows = select.ExecuteReader();
            using var insert = target.CreateCommand();
            insert.Transaction = targetTransaction;
            // The positional VALUES list depends on that matching column order; the parameters are
            // created once and refilled for every row.
            insert.CommandText = "INSERT INTO " + Quote(table.Name) + " VALUES(" +
                string.Join(",", Enumerable.Range(0, rows.FieldCount).Select(i => "@v" + i)) + ")";
            for (var i = 0; i < rows.FieldCount; i++) insert.Parameters.Add(new SqliteParameter("@v" + i, DBNull.Value));
            while (rows.Read())
            {
                for (var i = 0; i < rows.FieldCount; i++) insert.Parameters[i].Value = rows.IsDBNull(i) ? DBNull.Value : rows.GetValue(i);
                insert.ExecuteNonQuery();
            }
        }
        using (var c = sourceConnection.CreateCommand())
        {
            c.Transaction = sourceTransaction;
            // Indexes and triggers are created only after all rows are in, so the triggers do not
            // fire during the copy. Automatic indexes have null sql and are skipped.
            c.CommandText = "SELECT sql FROM sqlite_schema WHERE type IN ('index','trigger') AND tbl_name<>'docs' AND sql IS NOT NULL";
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                using var insert = target.CreateCommand();
                insert.Transaction = targetTransaction;
                insert.CommandText = r.GetString(0);
                insert.ExecuteNonQuery();
            }
        }
        targetTransaction.Commit();
        // Commits first, then hashes the committed target; the source is still hashed inside the
        // snapshot it was copied from.
        if (UserFingerprint(sourceConnection, sourceTransaction) != UserFingerprint(target))
            throw new InvalidDataException("사용자 정보 백업 대조에 실패했습니다.");
        using var check = target.CreateCommand();
        check.CommandText = "PRAGMA quick_check";
        // quick_check returns the single value ok when it finds no problems.
        if (check.ExecuteScalar()?.ToString() != "ok") throw new InvalidDataException("사용자 정보 백업 무결성을 확인하지 못했습니다.");
    }
    public static bool HasTable(SqliteConnection db, string table)
    {
        using var c = db.CreateCommand();
        c.CommandText = "SELECT 1 FROM sqlite_schema WHERE type='table' AND name=@name";
        c.Parameters.AddWithValue("@name", table);
        return c.ExecuteScalar() != null;
    }
    /// <summary>
    /// Opens the file read-only just long enough to hash it.
    /// </summary>
    public static string FileFingerprint(string path)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var db = new SqliteConnection(builder.ToString());
        db.Open();
        return UserFingerprint(db);
    }
}
