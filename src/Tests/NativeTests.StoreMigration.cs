/*
 * Runs one end-to-end native test pass against a throwaway profile under a unique temp root. It
 * builds a small folder tree, opens the main window over a fresh AppServices database, and awaits
 * each helper check in turn. Each helper works in its own subfolder, so none of them touches the
 * window's app.db. The pass then drives area selection, workspace saving and selection totals in
 * the live window. Every expectation goes through Assert with a message, and the finally block
 * closes the window, disposes the services and deletes the whole root, so everything the test
 * creates must live under that root.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using Microsoft.Data.Sqlite;

namespace AIExplorer.Tests;

public static partial class NativeTests
{

    /// <summary>
    /// Builds a single-file database holding user tables kv and protected_extra plus a docs search
    /// table, fingerprints the user data, then opens Store and expects docs to move to search.db.
    /// </summary>
    static async Task MigrationAndBackupAssert(string root)
    {
        string dir = Path.Combine(root, "migration");
        Directory.CreateDirectory(dir);
        string db = Path.Combine(dir, "explorer.db");
        string before;
        // Pooling=False releases the file handle on dispose, so Store can reopen the file and
        // cleanup can delete it.
        using (var connection = new SqliteConnection($"Data Source={db};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // protected_extra holds a BLOB value so the fingerprint also covers binary data.
            command.CommandText = "PRAGMA journal_mode=WAL;CREATE TABLE kv(key TEXT PRIMARY KEY,value TEXT);INSERT INTO kv VALUES('fixture','{\"value\":7}');CREATE TABLE docs(path TEXT PRIMARY KEY,name TEXT,fingerprint TEXT,body TEXT,segments TEXT,status TEXT,error TEXT);INSERT INTO docs VALUES('C:\\fixture211.txt','fixture211.txt','fp','분리 검증','[{\"id\":\"S1\",\"text\":\"분리 검증\",\"label\":\"본문\"}]','ready','');CREATE TABLE protected_extra(id INTEGER PRIMARY KEY,value BLOB);INSERT INTO protected_extra VALUES(3,X'010203');";
            command.ExecuteNonQuery();
            // Taken before any Store opens the file, so it reflects only the tables created above.
            before = ProfileDatabase.UserFingerprint(connection);
        }
        using (var store = new Store(dir))
        {
            var document = store.CachedDocument("C:\\fixture211.txt");
            Assert(document?.Segments.Single().Text == "분리 검증", "검색 본문 이관");
            // A second Store on the same folder, opened while the first is still open, must see
            // the same single document.
            using (var other = new Store(dir)) Assert(other.Documents().Count == 1, "다른 창에서 검색 DB 공유");
        }
        using (var after = new SqliteConnection($"Data Source={db};Pooling=False"))
        {
            after.Open();
            Assert(!ProfileDatabase.HasTable(after, "docs"), "사용자 DB에서 검색 테이블 제거");
            using var drop = after.CreateCommand();
            // Drops the tables the test treats as added by Store; without IF EXISTS this also
            // fails unless all four exist. What remains must match the earlier fingerprint.
            drop.CommandText = "DROP TABLE meta;DROP TABLE recent;DROP TABLE summaries;DROP TABLE operations;";
            drop.ExecuteNonQuery();
            Assert(ProfileDatabase.UserFingerprint(after) == before, "기존 모든 사용자 테이블·바이너리 값 보존");
        }
        Assert(File.Exists(Path.Combine(dir, "search.db")), "하나의 검색 DB 생성");
        await Task.CompletedTask;
    }

    /// <summary>
    /// A 200,000-character segment makes search data large, so a Snapshot that copied docs would be
    /// obvious.
    /// </summary>
    static async Task BackupCompactionAssert(string root)
    {
        string profile = Path.Combine(root, "backup");
        using var store = new Store(profile);
        store.Set("fixture", new { value = "보존" });
        store.SaveDocument(new DocumentData { Path = Path.Combine(root, "backup-text.txt"), Fingerprint = "fp", Status = "ready", Segments = [new() { Id = "S1", Text = new string('가', 200000), Label = "본문" }] });
        string small = ProfilePersistence.Snapshot(profile, "before-" + Core.AppInfo.Version);
        using (var check = new SqliteConnection($"Data Source={Path.Combine(small, "explorer.db")};Pooling=False"))
        {
            check.Open();
            Assert(!ProfileDatabase.HasTable(check, "docs"), "작은 사용자 백업만 생성");
        }
        // A hand-made backup folder placed among the profile's backups for BackupCompaction.Run
        // to find.
        string fake = Path.Combine(ProfilePersistence.Backups(profile), "20261118-123456-789-installer-0.2.10-abcdef");
        Directory.CreateDirectory(fake);
        // Starts from a copy of the real user database, then adds a docs table with 400,000
        // characters, 3 bytes each in UTF-8, so shrinking is measurable.
        ProfileDatabase.CopyUserDatabase(Path.Combine(profile, "explorer.db"), Path.Combine(fake, "explorer.db"));
        using (var old = new SqliteConnection($"Data Source={Path.Combine(fake, "explorer.db")};Pooling=False"))
        {
            old.Open();
            using var command = old.CreateCommand();
            command.CommandText = "CREATE TABLE docs(value TEXT);INSERT INTO docs VALUES(@text)";
            command.Parameters.AddWithValue("@text", new string('나', 400000));
            command.ExecuteNonQuery();
        }
        File.WriteAllText(Path.Combine(fake, "backup-info.json"), System.Text.Json.JsonSerializer.Serialize(new { version = "0.2.10", created = DateTimeOffset.Now, reason = "installer-0.2.10", source = profile, credential = "Windows 사용자 암호화 형식 그대로 보관" }));
        // The test expects the value FileFingerprint computes for this file to be unchanged by
        // compaction.
        string before = ProfileDatabase.FileFingerprint(Path.Combine(fake, "explorer.db"));
        var result = BackupCompaction.Run(profile).Single(r => r.Folder == fake);
        // The state must be "compacted" and the size after must be under a quarter of the size
        // before.
        Assert(result.State == "compacted" && result.After < result.Before / 4, "기존 검색 백업만 축소");
        Assert(before == ProfileDatabase.FileFingerprint(Path.Combine(fake, "explorer.db")), "백업 사용자 정보 동일");
        await Task.CompletedTask;
    }

    static async Task PublishAssert(string root)
    {
        string directory = Path.Combine(root, "publish-retry");
        Directory.CreateDirectory(directory);
        string stage = Path.Combine(directory, ".pending-full-fixture");
        string destination = Path.Combine(directory, "published");
        Directory.CreateDirectory(stage);
        string file = Path.Combine(stage, "fixture.bin");
        File.WriteAllBytes(file, [1, 2, 3]);
        // The handle shares only reading and blocks moving or deleting the file until it is
        // disposed 180 ms later, so PublishDirectory must cope with a locked stage.
        var held = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        Task releaseLater = Task.Run(async () => { await Task.Delay(180); held.Dispose(); });
        ProfilePersistence.PublishDirectory(stage, destination);
        await releaseLater;
        // The bytes must arrive intact and the staging folder must be gone.
        Assert(File.ReadAllBytes(Path.Combine(destination, "fixture.bin")).SequenceEqual(new byte[] { 1, 2, 3 }) && !Directory.Exists(stage), "완성된 백업만 게시하고 바이트 보존");
    }

    static async Task TodoAssert(string root)
    {
        string profile = Path.Combine(root, "todo");
        // Two Stores over one profile stand in for two open windows.
        using var a = new Store(profile);
        using var b = new Store(profile);
        var first = new TodoService(a);
        var second = new TodoService(b);
        var item = first.Save(new TodoItem { Title = "업무 검토", Due = DateTime.Today, Priority = 2, Files = [Path.Combine(root, "a.txt")] });
        second.Complete(item.Id, true);
        Assert(first.List().Single().Completed, "다른 창의 완료 반영");
        item = first.List().Single();
        item.Title = "업무 검토 수정";
        first.Save(item);
        // Twelve concurrent saves alternate between both stores, each through a new service; 1
        // existing plus 12 must give 13.
        await Task.WhenAll(Enumerable.Range(0, 12).Select(i => Task.Run(() => new TodoService(i % 2 == 0 ? a : b).Save(new TodoItem { Title = "병행 " + i }))));
        Assert(first.List().Count == 13, "동시 저장 유실 없음");
        second.Delete(item.Id);
        Assert(first.List().Count == 12, "삭제 반영");
        // A snapshot of the profile must still hold the 12 to-dos left after the delete.
        using var c = new Store(ProfilePersistence.Snapshot(profile, "fixture-todo"));
        Assert(new TodoService(c).List().Count == 12, "작은 백업에서 할 일 유지");
    }

    /// <summary>
    /// A fake HTTP handler answers a GET with a model list and account headers, and answers the one
    /// POST with a result whose single point cites the document's segment text.
    /// </summary>
    static async Task AiFailureAndValidationAssert(string root)
    {
        string profile = Path.Combine(root, "mock-ai");
        using var store = new Store(profile);
        using var credentials = new CredentialService(profile);
        string key = "sk-fixture-" + Guid.NewGuid().ToString("N");
        credentials.Save(key);
        var config = new Core.Settings { Model = "gpt-4.1-mini" };
        int calls = 0;
        string posted = "";
        using var handler = new ApiErrorHandler(request =>
        {
            // Counts every request; the end expects exactly one GET and one analysis call.
            int current = calls++;
            if (request.Method == HttpMethod.Get)
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent("{\"data\":[{\"id\":\"gpt-4.1-mini\"},{\"id\":\"text-embedding-3-small\"}]}"),
                    Headers = { { "openai-organization", "org-fixture" }, { "openai-project", "proj-fixture" } }
                };
            // Captures the posted body so the prompt can be checked later.
            posted = request.Content!.ReadAsStringAsync().GetAwaiter().GetResult();
            var payload = new { title = "기한 검토", points = new[] { new { text = "검토를 완료하세요", sources = new[] { "D0_S1" }, quote = "검토 기한" } }, tags = new[] { "검토" } };
            var response = new { output = new[] { new { content = new[] { new { type = "output_text", text = System.Text.Json.JsonSerializer.Serialize(payload) } } } } };
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(response)) };
        });
        using var client = new HttpClient(handler);
        using var ai = new AiService(store, credentials, () => config, client);
        // Before any refresh the two status texts must differ: chat not connected, API key stored
        // but unchecked.
        Assert(ai.ChatGptStatusText.Contains("미연결") && ai.ApiStatusText.Contains("확인 필요"), "ChatGPT 미연결과 저장된 API 키 확인 필요 상태를 구별");
        AiConnection connection = await ai.RefreshConnectionAsync();
        // Only the chat model is kept from the list, and organization and project come from the
        // response headers.
        Assert(connection.Models.SequenceEqual(["gpt-4.1-mini"]) && connection.Organization == "org-fixture" && connection.Project == "proj-fixture", "서버 응답의 조직·프로젝트와 이용 가능한 모델 보존");
        // The status must not expose organization, project or key, and the stored key must read
        // back unchanged.
        Assert(ai.ApiStatusText.Contains("확인됨") && !ai.ApiStatusText.Contains("org-fixture") && !ai.ApiStatusText.Contains("proj-fixture") && !ai.ApiStatusText.Contains(key) && credentials.Read() == key, "확인된 API 상태를 식별 정보 없이 표시하고 등록된 키 보존");
        string doc = Path.Combine(root, "ai-document.txt");
        File.WriteAllText(doc, "검토 기한");
        // The fingerprint is computed from the real file so the data matches what is on disk.
        var data = new Core.DocumentData { Path = doc, Fingerprint = DocumentService.Fingerprint(doc), Status = "ready", Segments = [new Core.Segment { Id = "S1", Text = "검토 기한", Label = "본문" }] };
        var result = await ai.RunAsync("custom", [data], "기한을 정리해 줘");
        Assert(result.Points.Single().EvidenceValid && result.Kind == "custom", "출처 인용 대조");
        // Accepts the prompt either raw or escaped, since JSON serialization may escape non-ASCII
        // text.
        Assert(posted.Contains("기한을 정리해 줘") || posted.Contains(@"\uAE30"), "직접 요청 전달");
        Assert(store.AiHistoryFor([doc]).Single().Result.Model == config.Model, "AI 결과 사용자 DB에 보존");
        // The snapshot's user database must hold the AI run table but no docs table.
        using (var userDb = new SqliteConnection($"Data Source={Path.Combine(ProfilePersistence.Snapshot(profile, "fixture-ai"), "explorer.db")};Pooling=False"))
        {
            userDb.Open();
            Assert(ProfileDatabase.HasTable(userDb, "ai_runs211") && !ProfileDatabase.HasTable(userDb, "docs"), "검색과 분리한 AI 결과 백업");
        }
        Assert(calls == 2, "GET 확인 1회·분석 1회");
        using var first = AiRequestLease.TryEnter("fixture211");
        // While the first lease for the same key is held, a second TryEnter returns null; both are
        // disposed at the end of the method.
        using var second = AiRequestLease.TryEnter("fixture211");
        Assert(first != null && second == null, "같은 요청 중복 실행 방지");
    }
}
