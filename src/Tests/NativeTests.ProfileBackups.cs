/*
 * Runs the profile backup self-test cases one after another. Each case builds a fresh synthetic
 * profile with Fixture030 and InitializeProfile, drives ProfilePersistence full snapshots and
 * metadata saves, and then asserts on the backup directories and files that remain. Every outcome
 * goes into the shared results collection. That collection is cleared on entry and reported under
 * "profile-backups" in the finally block, so a case that throws still produces a report. Later
 * cases reuse the same helpers but always on their own fixture root, so no case depends on
 * another's leftovers.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    public static async Task RunProfileBackupsAsync(AppServices services)
    {
        // Clearing first makes the report hold only this run's outcomes, not those of an earlier
        // suite that shares the collection.
        results.Clear();
        // Every fixture sits under this work subfolder, and the safety assertion that follows
        // records whether that location is synthetic rather than a real user profile.
        var safe = SafeSynthetic(Path.Combine(Work(services), "profile-backup-retention030"));
        Assert(safe, "사용자 실제 프로필로 시험하지 않음");
        try
        {
            // Trace: one snapshot, four more, a store reopen and one more must still leave one
            // automatic full backup, because the DB and key bytes never changed. Changing only the
            // key adds a second backup, and changing the DB value to 7 adds a third.
            await Check("동일 전체 백업·프로필 재시작은 증가하지 않고 키 변경·DB 변경은 구분", () =>
            {
                var root = Fixture030(services, "identity");
                InitializeProfile(root);
                var key = Path.Combine(root, "api-key.bin");
                var first = Snapshot030(root);
                var firstHash = Hash030(Path.Combine(first, "explorer.db"));
                for (var i = 0; i < 4; i++) Snapshot030(root);
                // Reading 0 rather than the -1 default shows the value set up by
                // InitializeProfile survives a reopen, and the reopen must not change anything
                // that would make the next snapshot look new.
                using (var reopened = new Store(root)) Assert(reopened.Get("retention-sequence", -1) == 0, "재시작 원본 설정 유지");
                Snapshot030(root);
                Assert(AutoFull(root).Length == 1, "동일 DB/키 전체 중복 없음");
                // Only the key file changes here, so the second backup differs from the first in
                // its key copy while its DB stays at sequence 0.
                File.WriteAllBytes(key, Encoding.UTF8.GetBytes("synthetic encrypted-key marker B; never a real credential"));
                var second = Snapshot030(root);
                Assert(AutoFull(root).Length == 2 && File.Exists(Path.Combine(first, "api-key.bin")), "동일 DB여도 다른 키는 별도 복구 상태");
                Assert(!File.ReadAllBytes(Path.Combine(first, "api-key.bin")).SequenceEqual(File.ReadAllBytes(Path.Combine(second, "api-key.bin"))), "각 키 복구본 구분");
                // The snapshot is taken while this store still holds the source open, and reading
                // 7 afterwards shows that backing up did not rewrite the source value.
                using (var mutate = new Store(root))
                {
                    mutate.Set("retention-sequence", 7);
                    Snapshot030(root);
                    Assert(mutate.Get("retention-sequence", -1) == 7, "원본 DB 정보 변경하지 않음");
                }
                Assert(AutoFull(root).Length == 3 && Hash030(Path.Combine(first, "explorer.db")) == firstHash, "앞선 복구본 내용 유지");
                Assert(ReadSequence(Path.Combine(second, "explorer.db")) == 0, "키만 바꾼 백업의 이전 DB 유지");
                return Task.CompletedTask;
            });

            // Restores the exact DB bytes of state A after moving to state B. A snapshot must then
            // be a new backup rather than a reuse of the old A path, since the most recent backup
            // holds B.
            await Check("전체 상태 A→B→A 복귀는 과거 A 경로를 반환하지 않고 새 최신 A를 생성", () =>
            {
                var root = Fixture030(services, "full-return-to-state");
                InitializeProfile(root);
                // Pooled SQLite handles are released before the file bytes are read or
                // overwritten, so no open connection keeps the file in use while the test touches
                // it.
                SqliteConnection.ClearAllPools();
                var db = Path.Combine(root, "explorer.db");
                var originalDatabase = File.ReadAllBytes(db);
                var original = Snapshot030(root);
                using (var store = new Store(root)) store.Set("retention-sequence", 1);
                SqliteConnection.ClearAllPools();
                // The short pauses keep the three snapshots apart in time.
                Thread.Sleep(5);
                var second = Snapshot030(root);
                SqliteConnection.ClearAllPools();
                // Leftover -wal or -shm files from state B would be combined with the restored
                // main file on the next open, so they are removed to make the DB truly read as A.
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var sidecar = Path.Combine(root, "explorer.db" + suffix);
                    if (File.Exists(sidecar)) File.Delete(sidecar);
                }
                File.WriteAllBytes(db, originalDatabase);
                Assert(File.ReadAllBytes(db).SequenceEqual(originalDatabase), "동일 DB 바이트 상태로 복귀한 합성 fixture");
                Thread.Sleep(5);
                var returned = Snapshot030(root);
                Assert(!returned.Equals(original, StringComparison.OrdinalIgnoreCase) && !returned.Equals(second, StringComparison.OrdinalIgnoreCase), "A 복귀는 새 시점의 전체 백업");
                // At most three automatic full backups are allowed, and exactly three snapshots
                // were taken here.
                Assert(Directory.Exists(returned) && AutoFull(root).Length <= 3, "최신 현재 상태와 전체 한도");
                Assert(ReadSequence(Path.Combine(returned, "explorer.db")) == 0, "최신 복구본은 현재 A 상태");
                return Task.CompletedTask;
            });

            // Seven snapshots of states 0 through 6 are taken. With a limit of three, the paths at
            // indexes 0 to 3 must be gone and indexes 4 to 6 kept, and the newest copy's DB must
            // read 6.
            await Check("자동 전체 백업은 최신 서로 다른 3개만 보존하고 최신 원본과 일치", () =>
            {
                var root = Fixture030(services, "full-limit");
                InitializeProfile(root);
                var all = new List<string>();
                using (var store = new Store(root))
                {
                    for (var i = 0; i < 7; i++)
                    {
                        store.Set("retention-sequence", i);
                        all.Add(Snapshot030(root));
                    }
                    Assert(store.Get("retention-sequence", -1) == 6, "정리 후 원본 값 보존");
                }
                Assert(AutoFull(root).Length == 3 && all.Take(4).All(path => !Directory.Exists(path)) && all.Skip(4).All(Directory.Exists), "오래된 자동만 제거");
                Assert(ReadSequence(Path.Combine(all[^1], "explorer.db")) == 6, "최신 DB 복구 값");
                return Task.CompletedTask;
            });

            // SaveMetadata returns the path of the metadata backup that matches the current state,
            // so a repeated identical state must return the same path.
            await Check("메타데이터 동일 내용·재시작·검색 캐시 변경은 중복 없음; 새 변경은 50개 한도", () =>
            {
                var root = Fixture030(services, "metadata-limit");
                InitializeProfile(root);
                string first;
                using (var store = new Store(root))
                {
                    first = ProfilePersistence.SaveMetadata(store);
                    for (var i = 0; i < 5; i++) Assert(ProfilePersistence.SaveMetadata(store) == first, "같은 메타데이터 경로 재사용");
                    // A row in docs is search-cache content, and the next assertion expects
                    // metadata saving to ignore it entirely.
                    store.Execute("INSERT OR REPLACE INTO docs(path,name,fingerprint,body,segments,status,error) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)", "synthetic-document", "synthetic", "v1", "synthetic text", "[]", "ready", "");
                    Assert(ProfilePersistence.SaveMetadata(store) == first, "검색 캐시는 메타데이터 변경 아님");
                }
                using (var reopened = new Store(root))
                {
                    Assert(ProfilePersistence.SaveMetadata(reopened) == first, "재시작 중복 없음");
                    // Trace: the first file plus 55 distinct new states make 56 managed files.
                    // Trimming to 50 removes the six oldest, and the first file is one of them.
                    for (var i = 1; i <= 55; i++)
                    {
                        reopened.Set("retention-sequence", i);
                        ProfilePersistence.SaveMetadata(reopened);
                    }
                    Assert(reopened.Get("retention-sequence", -1) == 55, "원본 설정 값 유지");
                }
                Assert(MetaFiles(root).Length == 50 && !File.Exists(first), "새 관리형 메타데이터 50개");
                return Task.CompletedTask;
            });

            // Metadata goes from A to B and back to A. The returned path must be new even though
            // its text equals the first file, because the newest saved state is B.
            await Check("메타데이터 A→B→A 복귀는 같은 본문이어도 새 최신 A를 생성", () =>
            {
                var root = Fixture030(services, "metadata-return-to-state");
                InitializeProfile(root);
                using var store = new Store(root);
                store.Set("retention-sequence", 0);
                var original = ProfilePersistence.SaveMetadata(store);
                var originalBytes = File.ReadAllText(original);
                store.Set("retention-sequence", 1);
                Thread.Sleep(5);
                var second = ProfilePersistence.SaveMetadata(store);
                store.Set("retention-sequence", 0);
                // ExportMetadata gives the text a save would write, so equality here proves the
                // final state really is the same as A.
                Assert(store.ExportMetadata() == originalBytes, "이전 A와 정확히 동일한 메타데이터 본문");
                Thread.Sleep(5);
                var returned = ProfilePersistence.SaveMetadata(store);
                Assert(returned != original && returned != second && File.Exists(returned), "복귀한 A는 과거 파일을 재사용하지 않음");
                Assert(File.ReadAllText(returned) == originalBytes, "가장 새 복구본이 현재 메타데이터");
                // Once the new A file is the newest, saving the unchanged state again must return
                // that same path.
                Assert(ProfilePersistence.SaveMetadata(store) == returned, "그 후 연속 같은 상태는 중복 없음");
                return Task.CompletedTask;
            });

            // Three legacy automatic backups count toward the same limit of three as new ones.
            // Every variant that differs from a plain automatic backup, and everything in a custom
            // folder, must stay untouched.
            await Check("기존 v0 자동 전체도 신규와 합산해 3개; legacy·manual·custom·불명확 자료 보호", () =>
            {
                var root = Fixture030(services, "old-format");
                InitializeProfile(root);
                var legacy = new List<string>();
                using (var store = new Store(root))
                    for (var i = 0; i < 3; i++)
                    {
                        // Distinct sequence values make the three legacy backups hold different DB
                        // states.
                        store.Set("retention-sequence", 100 + i);
                        legacy.Add(LegacyFull(root, "installer-0.2.9", i));
                    }
                // Each entry differs from a plain automatic backup in one way: its label, or a
                // lambda that changes one info entry (source, reason or version).
                var protectedPaths = new List<string>
                {
                    LegacyFull(root, "legacy-source", 10),
                    LegacyFull(root, "before-legacy-merge", 11),
                    LegacyFull(root, "installer-0.2.9", 12, info => info["source"] = Path.Combine(root, "different-source")),
                    LegacyFull(root, "installer-0.2.9", 13, info => info["reason"] = "manual"),
                    LegacyFull(root, "installer-0.2.9", 14, info => info["version"] = "0.1.0")
                };
                // Replacing the info file with text that is not JSON leaves no readable receipt,
                // so the backup has to be kept.
                var absent = LegacyFull(root, "installer-0.2.9", 15);
                File.WriteAllText(Path.Combine(absent, "backup-info.json"), "not a JSON document");
                protectedPaths.Add(absent);
                // An extra user file inside the backup folder must stop that folder from being
                // removed.
                var visibleMalformed = LegacyFull(root, "installer-0.2.9", 16);
                File.WriteAllText(Path.Combine(visibleMalformed, "user-note.txt"), "synthetic user file must remain");
                protectedPaths.Add(visibleMalformed);
                var oldFormat = LegacyFull(root, "installer-0.2.9", 17);
                File.Delete(Path.Combine(oldFormat, "backup-info.json"));
                protectedPaths.Add(oldFormat);
                // The -500 value gives this snapshot a state unlike every legacy copy, so it is a
                // new backup and not a reuse.
                using (var store = new Store(root)) store.Set("retention-sequence", -500);
                var migrated = Snapshot030(root);
                var infoPath = Path.Combine(migrated, "backup-info.json");
                // The snapshot's own info file is rewritten with manualProtection set to true,
                // which must exempt this otherwise automatic backup from pruning.
                var migrationInfo = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(infoPath))!;
                migrationInfo["manualProtection"] = JsonSerializer.SerializeToElement(true);
                File.WriteAllText(infoPath, JsonSerializer.Serialize(migrationInfo));
                protectedPaths.Add(migrated);
                var protectedStateManual = Snapshot030(root, "explicit-manual");
                protectedPaths.Add(protectedStateManual);
                // These bytes are recorded after all protected items exist, so Unchanged can
                // later compare each one's content.
                var protectedBytes = SnapshotBytes(protectedPaths);
                var custom = Path.Combine(root, "custom-export");
                var customBackups = new List<string>();
                using (var store = new Store(root))
                {
                    for (var i = 0; i < 5; i++)
                    {
                        store.Set("retention-sequence", 200 + i);
                        // Five automatic snapshots go to an explicit custom folder, and all five
                        // must stay even though that is over the limit.
                        customBackups.Add(Snapshot030(root, AutoReason030, custom));
                    }
                    for (var i = 0; i < 3; i++)
                    {
                        store.Set("retention-sequence", 300 + i);
                        // Three new default snapshots fill the limit of three, which must push out
                        // all three legacy automatic backups.
                        Snapshot030(root);
                    }
                }
                Assert(legacy.All(path => !Directory.Exists(path)), "구형 자동 백업도 신규와 한도 합산");
                Assert(customBackups.All(Directory.Exists) && Directory.GetDirectories(custom).Length == 5, "명시적 customFolder는 유지");
                Unchanged(protectedBytes, "보호 대상 파일 내용 유지");
                return Task.CompletedTask;
            });

            // A legacy backup whose DB header marks WAL mode but has no sidecar files must be
            // checked without changing its bytes or creating sidecars, and it still counts toward
            // the limit.
            await Check("sidecar 없는 구형 WAL 모드 전체 백업의 검증은 파일을 바꾸지 않고 3개 한도에 합산", () =>
            {
                var root = Fixture030(services, "closed-wal-v0");
                InitializeProfile(root);
                var legacy = LegacyFull(root, "installer-0.2.9", 1);
                var db = Path.Combine(legacy, "explorer.db");
                // Pooling is turned off so disposing the connection really closes the file, which
                // lets the checkpoint-truncated WAL state leave no -wal or -shm behind.
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = db,
                    Mode = SqliteOpenMode.ReadWrite,
                    Pooling = false
                };
                using (var connection = new SqliteConnection(builder.ToString()))
                {
                    connection.Open();
                    using var command = connection.CreateCommand();
                    command.CommandText = "PRAGMA journal_mode=WAL";
                    Assert(command.ExecuteScalar()?.ToString() == "wal", "합성 복구본 WAL 모드 설정");
                    command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                    command.ExecuteNonQuery();
                }
                var header = File.ReadAllBytes(db);
                // In the SQLite header, bytes 18 and 19 are the write and read format versions,
                // and both equal 2 when WAL mode is set.
                Assert(header.Length > 100 && header[18] == 2 && header[19] == 2, "구형 standalone WAL 헤더 fixture");
                Assert(!File.Exists(db + "-wal") && !File.Exists(db + "-shm"), "닫힌 복구본은 sidecar 없음");
                var before = Hash030(db);
                using (var store = new Store(root))
                {
                    store.Set("retention-sequence", 1);
                    Snapshot030(root);
                    Assert(Directory.Exists(legacy) && Hash030(db) == before, "구형 검증은 DB 바이트 불변");
                    // Opening a WAL database in the usual way creates sidecar files, so their
                    // absence shows the check read the backup without that side effect.
                    Assert(!File.Exists(db + "-wal") && !File.Exists(db + "-shm"), "읽기 검증이 sidecar를 새로 만들지 않음");
                    store.Set("retention-sequence", 2);
                    Snapshot030(root);
                    store.Set("retention-sequence", 3);
                    Snapshot030(root);
                }
                // With one legacy backup and three new ones, the legacy backup is the oldest of
                // four and must be pruned.
                Assert(!Directory.Exists(legacy) && AutoFull(root).Length == 3, "구형 WAL 복구본도 전체3 한도에 합산");
                return Task.CompletedTask;
            });

            // A managed file whose content no longer matches, and an older file that has no
            // receipt, must both survive 55 new saves. Only the newly managed files are trimmed to
            // 50.
            await Check("구형·손상된 메타데이터는 보존하면서 새 관리형만 50개", () =>
            {
                var root = Fixture030(services, "metadata-protection");
                InitializeProfile(root);
                using var store = new Store(root);
                var corrupt = ProfilePersistence.SaveMetadata(store);
                File.WriteAllText(corrupt, "synthetic intentionally invalid metadata");
                var oldDirectory = ProfilePersistence.Backups(root);
                // The name is "metadata-" (9 characters), a 19-character timestamp from 40 days
                // ago, a dash and the first six GUID digits, giving 35 characters before ".json".
                var old = Path.Combine(oldDirectory, $"metadata-{DateTime.Now.AddDays(-40):yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}".Substring(0, 35) + ".json");
                File.WriteAllText(old, "{\"version\":2,\"metadata\":[],\"preferences\":{},\"recent\":[]}");
                var corruptHash = Hash030(corrupt);
                var oldHash = Hash030(old);
                for (var i = 0; i < 55; i++)
                {
                    store.Set("retention-sequence", i + 1);
                    ProfilePersistence.SaveMetadata(store);
                }
                // Equal hashes show that neither protected file was deleted or rewritten.
                Assert(Hash030(corrupt) == corruptHash && Hash030(old) == oldHash, "receipt 없는 구형과 내용 불일치 파일 보존");
                Assert(MetaFiles(root).Count(path => path != corrupt && path != old) == 50, "관리 가능한 신규만 50개 한도");
                return Task.CompletedTask;
            });

            // Covers two failures. A prune that is blocked by an open handle must still keep the
            // new backup, and a source that is not valid SQLite must make the snapshot throw
            // without touching existing copies.
            await Check("새 백업 실패와 오래된 백업 삭제 실패는 기존 복구본을 손상시키지 않음", () =>
            {
                var root = Fixture030(services, "failure-safety");
                InitializeProfile(root);
                var backups = new List<string>();
                using (var store = new Store(root)) for (var i = 0; i < 3; i++) { store.Set("retention-sequence", i); backups.Add(Snapshot030(root)); }
                var before = SnapshotBytes(backups);
                // A read stream with FileShare.Read only blocks deleting the oldest backup's DB
                // while the fourth snapshot runs and tries to prune.
                using (new FileStream(Path.Combine(backups[0], "explorer.db"), FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var store = new Store(root))
                {
                    store.Set("retention-sequence", 3);
                    Assert(Directory.Exists(Snapshot030(root)), "정리 실패여도 새 완료 백업 유지");
                    Unchanged(before, "삭제 잠금이 있는 이전 복구본은 변조 없이 유지");
                }
                // With the handle released, a fifth snapshot can prune again and brings the count
                // back to three.
                using (var store = new Store(root)) { store.Set("retention-sequence", 4); Snapshot030(root); }
                Assert(AutoFull(root).Length == 3, "잠금 해제 후 다시 3개로 정리");
                before = SnapshotBytes(AutoFull(root));
                SqliteConnection.ClearAllPools();
                // Pools are cleared first so the overwrite is not blocked by a cached connection,
                // and these bytes cannot be opened as a database.
                File.WriteAllBytes(Path.Combine(root, "explorer.db"), Encoding.UTF8.GetBytes("synthetic invalid SQLite source"));
                var failed = false;
                try { ProfilePersistence.Snapshot(root, AutoReason030, null); }
                catch (Exception) { failed = true; }
                Assert(failed, "불완전한 원본 백업은 실패로 보고");
                Unchanged(before, "새 백업 실패 시 기존 전체 복구본 유지");
                return Task.CompletedTask;
            });

            // Eight tasks share one store and start together from the gate, giving 24 full
            // snapshots and 24 metadata saves of the same state. Exactly one backup of each kind
            // must result.
            await Check("여러 스레드가 동시에 동일 백업을 요청해도 전체·메타 중복 없음", async () =>
            {
                var root = Fixture030(services, "threads");
                InitializeProfile(root);
                using var store = new Store(root);
                using var gate = new ManualResetEventSlim(false);
                var tasks = Enumerable.Range(0, 8).Select(_ => Task.Run(() =>
                {
                    gate.Wait();
                    for (var i = 0; i < 3; i++) { Snapshot030(root); ProfilePersistence.SaveMetadata(store); }
                })).ToArray();
                gate.Set();
                // The 45-second limit turns a deadlock into a failed case instead of a hang.
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(45));
                Assert(AutoFull(root).Length == 1 && MetaFiles(root).Length == 1, "동일 root의 스레드 중복 방지");
            });

            // Two worker processes signal readiness through their ready files, then both start
            // when the gate file appears. Together they must produce only one full and one
            // metadata backup.
            await Check("실제 두 헤드리스 프로세스의 동일 프로필 백업 요청도 중복 없음", async () =>
            {
                var root = Fixture030(services, "processes");
                InitializeProfile(root);
                var gate = Path.Combine(root, "workers-start.signal");
                var ready = new[] { Path.Combine(root, "worker-0.ready"), Path.Combine(root, "worker-1.ready") };
                var workers = new List<Process>();
                try
                {
                    foreach (var readyFile in ready) workers.Add(StartWorker(root, gate, readyFile));
                    var startup = Stopwatch.StartNew();
                    // Polling every 20 ms stops with an assertion if a worker exits early, or a
                    // timeout after 30 seconds, so a broken worker cannot stall the suite.
                    while (!ready.All(File.Exists))
                    {
                        Assert(workers.All(worker => !worker.HasExited), "합성 worker가 gate 전에 종료됨");
                        if (startup.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("합성 worker 준비 시간 초과");
                        await Task.Delay(20);
                    }
                    File.WriteAllText(gate, "start");
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                    await Task.WhenAll(workers.Select(worker => worker.WaitForExitAsync(timeout.Token)));
                    Assert(workers.All(worker => worker.ExitCode == 0), "두 합성 worker 완료");
                    Assert(AutoFull(root).Length == 1 && MetaFiles(root).Length == 1, "프로세스 간 중복 방지");
                }
                finally
                {
                    // The gate is written again here so that any worker still waiting after an
                    // earlier failure can go on. Workers still running after that are killed
                    // before disposal.
                    File.WriteAllText(gate, "start");
                    foreach (var worker in workers)
                    {
                        if (!worker.HasExited) { worker.Kill(); worker.WaitForExit(5000); }
                        worker.Dispose();
                    }
                }
            });

            // The legacy backup's path is turned into a junction that points at a moved copy of
            // it. Pruning may not follow the junction into the target's files, and must keep the
            // junction.
            await Check("정상 모양의 자동 백업 경로라도 junction 외부 대상은 정리하지 않음", () =>
            {
                var root = Fixture030(services, "reparse");
                InitializeProfile(root);
                var legacy = LegacyFull(root, "installer-0.2.9", 1);
                var external = Path.Combine(root, "outside-generated-target");
                Assert(SafeSynthetic(legacy) && SafeSynthetic(external), "junction 양쪽 모두 생성한 합성 영역");
                Directory.Move(legacy, external);
                var before = SnapshotBytes([external]);
                var startInfo = new ProcessStartInfo("powershell.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // ArgumentList passes each PowerShell argument separately, and
                // ErrorActionPreference Stop turns a failed New-Item into a non-zero exit code.
                foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", $"$ErrorActionPreference='Stop'; New-Item -ItemType Junction -Path {SingleQuoted(legacy)} -Target {SingleQuoted(external)} | Out-Null" })
                    startInfo.ArgumentList.Add(argument);
                using (var process = Process.Start(startInfo) ?? throw new InvalidOperationException("합성 junction 생성 실패"))
                    Assert(process.WaitForExit(15000) && process.ExitCode == 0, "합성 junction 생성 완료");
                // The reparse-point attribute confirms the junction really exists before pruning
                // is tested.
                Assert((File.GetAttributes(legacy) & FileAttributes.ReparsePoint) != 0, "실제 reparse point fixture");
                using (var store = new Store(root))
                    for (var i = 0; i < 6; i++) { store.Set("retention-sequence", i + 10); Snapshot030(root); }
                Assert(Directory.Exists(legacy), "junction 자체 보존");
                Unchanged(before, "외부 대상의 파일 내용 보존");
                return Task.CompletedTask;
            });
        }
        finally { Report(services, "profile-backups"); }
    }
}
