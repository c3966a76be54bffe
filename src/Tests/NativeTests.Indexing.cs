/*
 * Drives the document indexer and the main window's folder-indexing queue through async test
 * methods that share one root folder, one service set and one window held in fields. Each indexing
 * run goes to the thread pool through Task.Run. Results are checked through the progress object a
 * run returns, through progress events, and through the store's cached documents. Helpers also
 * copy a PDF into the preview cache under a key built from a document's path and fingerprint.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using AIExplorer.Services;
using AIExplorer.Core;
using AIExplorer.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    private sealed partial class PreviewCacheCase
    {
        internal string CopyPdfToPreviewCache()
        {
            // The key is the uppercase hex SHA-256 of the UTF-8 text path + "|" + fingerprint, so
            // a changed fingerprint for the same path gives a different cache file name.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path + "|" + DocumentService.Fingerprint(path))));
            var cached = Path.Combine(pdfContext.s.DataRoot, "preview-cache", key + ".pdf");
            // The directory must exist before File.Copy, which fails on a missing target folder.
            // The copy overwrites any earlier file with the same key.
            Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
            File.Copy(pdfContext.pdf, cached, true);
            return cached;
        }

        /// <summary>
        /// True when the window title equals the stale entry's name.
        /// </summary>
        internal bool IsStalePreview(PdfWindow v) => v.Title == staleEntry.Name;

        internal bool IsStalePreviewAgain(PdfWindow v) => v.Title == staleEntry.Name;
    }

    /// <summary>
    /// Holds the inputs of a preview-cache check as plain fields: the document path, the entry
    /// whose name is compared with a window title, and the context whose DataRoot and pdf feed the
    /// copy.
    /// </summary>
    private sealed class StalePreviewCase
    {
        public string path;
        public FileEntry staleEntry;
        public PdfCacheContext context;

        internal string CopyPdfToPreviewCache()
        {
            // Uses the same key rule as above. The path must be set first, because it feeds both
            // the hash text and the fingerprint.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path + "|" + DocumentService.Fingerprint(path))));
            var cached = Path.Combine(context.s.DataRoot, "preview-cache", key + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
            File.Copy(context.pdf, cached, true);
            return cached;
        }

        internal bool IsStalePreview(PdfWindow v) => v.Title == staleEntry.Name;

        internal bool IsStalePreviewAgain(PdfWindow v) => v.Title == staleEntry.Name;
    }

    private sealed partial class FolderIndexChecks
    {
        /// <summary>
        /// These fields are shared by all the tests below. Every test folder sits under root. The
        /// queue test indexes queueA and queueB and expects a1, a2, b1 and b2 to be ready
        /// afterwards. b1 must still be uncached while queueA runs.
        /// </summary>
        public string root;
        public AppServices s;
        public string queueA;
        public string queueB;
        public MainWindow w;
        public string b1;
        public string a1;
        public string a2;
        public string b2;

        internal async Task IndexSelectedExtensionsAsync()
        {
            var folder = Path.Combine(root, "형식과범위");
            var txt = WriteInDirectory(folder, "본문.TXT", "텍스트 본문");
            var md = WriteInDirectory(folder, "문서.md", "# 마크다운 본문");
            var skipped = WriteInDirectory(folder, "기존.bin", "기존 캐시 원본");
            var nested = WriteInDirectory(Path.Combine(folder, "하위"), "nested.txt", "하위 본문");
            var archived = WriteInDirectory(Path.Combine(folder, "_Archive"), "old.txt", "아카이브 본문");
            // Seeds a ready cache entry for the .bin file, so the test can show that a run which
            // skips that extension leaves this entry's serialized form unchanged.
            s.Store.SaveDocument(new DocumentData
            {
                Path = skipped,
                Fingerprint = DocumentService.Fingerprint(skipped),
                Status = "ready",
                Segments = new List<Segment> { new() { Id = "S1", Label = "본문", Text = "이전 캐시 유지" } }
            });
            var before = JsonSerializer.Serialize(s.Store.CachedDocument(skipped), Store.Json);
            // The filter mixes a wildcard, a leading dot, upper case, a repeated txt, and both ';'
            // and ',' separators. It must still select only txt and md without regard to case, so
            // the top-level .TXT and .md files give Done 2 and Ready 2.
            var progress = await Task.Run(() => s.Documents.IndexAsync(folder, false, default, false, "*.txt; .MD,txt"));
            Assert(progress.Done == 2 && progress.Ready == 2 && progress.Failed == 0, "비재귀에서 지정된 두 형식만 처리");
            Assert(s.Store.CachedDocument(txt)?.Status == "ready" && s.Store.CachedDocument(md)?.Status == "ready"
                && s.Store.CachedDocument(nested) == null && s.Store.CachedDocument(archived) == null, "하위·아카이브 미처리");
            Assert(JsonSerializer.Serialize(s.Store.CachedDocument(skipped), Store.Json) == before, "확장자 제외로 기존 cache 상태를 덮어쓰지 않음");
            // Recursive pass with txt only: the top-level .TXT file and nested.txt give Ready 2,
            // while the _Archive file stays uncached.
            progress = await Task.Run(() => s.Documents.IndexAsync(folder, false, default, true, "txt"));
            Assert(progress.Ready == 2 && s.Store.CachedDocument(nested)?.Status == "ready" && s.Store.CachedDocument(archived) == null, "재귀 선택과 _Archive 제외 유지");
            // The second argument is the only change from the call above, so the archived file
            // becoming ready ties that flag to including _Archive.
            await Task.Run(() => s.Documents.IndexAsync(folder, true, default, true, "txt"));
            Assert(s.Store.CachedDocument(archived)?.Status == "ready", "_Archive 포함 선택 지원");
        }

        internal async Task CancelAndResumeIndexAsync()
        {
            var folder = Path.Combine(root, "중지와재개");
            for (var i = 0; i < 8; i++)
                WriteInDirectory(folder, $"문서{i}.txt", "재개 대상 문서 " + i);
            using var cancellation = new CancellationTokenSource();
            string? first = null;
            // Cancels on the first report that has at least one completed file inside the folder
            // and records that file. After first is set, later reports do nothing.
            Action<JobProgress> stop = value =>
            {
                if (first == null && value.Done > 0 && File.Exists(value.Current) && FileService.Inside(folder, value.Current))
                {
                    first = value.Current;
                    cancellation.Cancel();
                }
            };
            s.Documents.Progress += stop;
            JobProgress progress;
            try
            {
                progress = await Task.Run(() => s.Documents.IndexAsync(folder, false, cancellation.Token, false, "txt"));
            }
            finally
            {
                // The handler is removed in finally so that later tests using the same services do
                // not cancel their own runs.
                s.Documents.Progress -= stop;
            }
            var stoppedEarly = false;
            // The early stop counts only when the run reports cancellation and the store holds
            // between 1 and 7 ready documents out of the 8 files.
            if (progress.Cancelled && first != null)
            {
                var ready = s.Store.Documents(folder).Count(d => d.Status == "ready");
                stoppedEarly = ready > 0 && ready < 8;
            }
            Assert(stoppedEarly, "첫 완료 콜백에서 중단하고 완료된 cache는 유지");
            var document = s.Store.CachedDocument(first!)!;
            Assert(document.Status == "ready", "중단 전 완료 문서 준비됨");
            // Replaces the completed document's segments with a marker text. Re-extracting this
            // file would overwrite the marker, so finding it after the resume shows that the ready
            // cache with the same fingerprint was reused.
            document.Segments = new List<Segment> { new() { Id = "S1", Label = "본문", Text = "CACHE_REUSED026" } };
            s.Store.SaveDocument(document);
            var resumed = await Task.Run(() => s.Documents.IndexAsync(folder, false, default, false, "txt"));
            // Ready == 8 here means files already cached before the resume are counted as ready in
            // the resumed run's totals.
            Assert(!resumed.Cancelled && resumed.Ready == 8 && resumed.Failed == 0
                && s.Store.Documents(folder).Count(d => d.Status == "ready") == 8, "다시 시작하면 미처리 문서까지 완료");
            Assert(s.Store.CachedDocument(first!)!.Segments.Single().Text == "CACHE_REUSED026", "같은 fingerprint의 준비 cache 재사용");
        }

        internal async Task QueueFolderIndexAsync()
        {
            var definition = new IndexFolderDefinition { Path = queueA, Recursive = false, Extensions = "txt" };
            // Asynchronous continuations keep the awaiting test from resuming inline on the
            // indexing thread, which stays blocked inside the progress handler.
            var entered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var release = new ManualResetEventSlim();
            var gate = 0;
            var countA = 0;
            var countB = 0;
            var timeout = false;
            Action<JobProgress> observe = value =>
            {
                if (!File.Exists(value.Current)) return;
                if (FileService.Inside(queueA, value.Current))
                {
                    Interlocked.Increment(ref countA);
                    // CompareExchange lets only the first queueA report through. That report
                    // signals entered, then blocks the indexer for up to 10 seconds until release
                    // is set, which keeps folder A in progress while more work is queued. A
                    // timeout is recorded rather than thrown, so the final assertion reports it.
                    if (Interlocked.CompareExchange(ref gate, 1, 0) == 0)
                    {
                        entered.TrySetResult(true);
                        if (!release.Wait(TimeSpan.FromSeconds(10))) timeout = true;
                    }
                }
                else if (FileService.Inside(queueB, value.Current))
                {
                    Interlocked.Increment(ref countB);
                }
            };
            // A snapshot of the registered folders, used to show that immediate runs register
            // nothing.
            var before = JsonSerializer.Serialize(w.RegisteredIndexFolders, Store.Json);
            s.Documents.Progress += observe;
            Task<JobProgress>? first = null;
            Task<JobProgress>? duplicate = null;
            Task<JobProgress>? second = null;
            try
            {
                first = w.StartFolderIndexAsync(definition, false);
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
                // Same path and depth, with a filter written differently that normalizes to txt.
                // Getting back the identical Task object shows the request was treated as a
                // duplicate.
                duplicate = w.StartFolderIndexAsync(new IndexFolderDefinition { Path = queueA, Recursive = false, Extensions = "*.TXT; txt" }, false);
                second = w.StartFolderIndexAsync(new IndexFolderDefinition { Path = queueB, Recursive = false, Extensions = "txt" }, false);
                Assert(ReferenceEquals(first, duplicate), "같은 폴더·옵션은 동일 완료 Task 공유");
                var heartbeat = 0;
                // The delegate runs at Input priority and raises heartbeat to 1 only if the
                // dispatcher still processes work while folder A is held.
                await w.Dispatcher.InvokeAsync(() => heartbeat++, DispatcherPriority.Input);
                Assert(heartbeat == 1 && w.IsIndexing && s.Store.CachedDocument(b1) == null, "A 진행 중 UI 응답·B는 순서 대기");
                release.Set();
                var results = await Task.WhenAll(first, duplicate, second);
                // All three results show Ready 2, and countA and countB are each 2. So the
                // duplicate shared A's run rather than indexing A a second time.
                Assert(results.All(p => !p.Cancelled && p.Ready == 2 && p.Failed == 0) && countA == 2 && countB == 2 && !timeout, "두 폴더 각 한 번 처리·중복 재실행 없음");
                await Settle();
                Assert(!w.IsIndexing && new[] { a1, a2, b1, b2 }.All(p => s.Store.CachedDocument(p)?.Status == "ready"), "대기열 완료·검색 준비 상태");
                Assert(JsonSerializer.Serialize(w.RegisteredIndexFolders, Store.Json) == before, "즉시 실행은 등록 목록을 변경하지 않음");
            }
            finally
            {
                // Releases again in finally so that a failed assertion cannot leave the indexer
                // blocked. Awaiting every task keeps its work from overlapping the next test.
                release.Set();
                s.Documents.Progress -= observe;
                if (first != null) await first;
                if (duplicate != null) await duplicate;
                if (second != null) await second;
            }
        }

        internal async Task RegisteredIndexFoldersAsync()
        {
            var disabledFolder = Path.Combine(root, "사용중지");
            var disabledFile = WriteInDirectory(disabledFolder, "disabled.txt", "인덱싱 제외 문서");
            var enabled = new IndexFolderDefinition { Path = queueA, Recursive = false, Extensions = "txt", Enabled = true };
            var disabled = new IndexFolderDefinition { Path = disabledFolder, Recursive = true, Extensions = "md", Enabled = false };
            // Writing the list under the store key is enough for the window's list to show both
            // definitions, including the disabled one.
            s.Store.Set("indexFolders026", new List<IndexFolderDefinition> { enabled, disabled });
            Assert(w.RegisteredIndexFolders.Count == 2, "활성·중지 등록 유지");
            // Changing a returned item must not reach the stored settings, so each read yields
            // independent copies.
            w.RegisteredIndexFolders[0].Extensions = "changed";
            Assert(w.RegisteredIndexFolders[0].Extensions == "txt", "등록 조회 독립 복사본");
            // A disabled definition returns with Done 0, without cancellation, and leaves nothing
            // indexing.
            var progress = await w.StartFolderIndexAsync(disabled, false);
            Assert(progress.Done == 0 && !progress.Cancelled && !w.IsIndexing && s.Store.CachedDocument(disabledFile) == null, "중지 정의는 무작업");
            // The file is created only after registration, which shows that the full run rescans
            // enabled folders. The disabled folder's file stays uncached.
            var added = WriteInDirectory(queueA, "added.txt", "등록 전체 실행 대상");
            await w.IndexRegisteredFoldersAsync();
            await Settle();
            Assert(s.Store.CachedDocument(added)?.Status == "ready" && s.Store.CachedDocument(disabledFile) == null, "활성 폴더만 전체 실행");
            // Metadata exported here and imported into a fresh store elsewhere must carry the
            // folder list with each entry's Recursive and Enabled flags.
            var metadata = s.Store.ExportMetadata();
            using (var restored = new Store(Path.Combine(root, "backup-profile")))
            {
                restored.ImportMetadata(metadata);
                var folders = restored.Get("indexFolders026", new List<IndexFolderDefinition>());
                Assert(folders.Count == 2 && !folders.Single(f => f.Path == queueA).Recursive
                    && !folders.Single(f => f.Path == disabledFolder).Enabled, "백업·복구에 폴더별 설정 포함");
            }
            var legacyRoot = Path.Combine(root, "legacy-profile");
            using (var legacy = new Store(legacyRoot))
            {
                // The legacy profile lists queueA with a trailing separator and conflicting
                // settings, plus a new queueB entry.
                legacy.Set("indexFolders026", new List<IndexFolderDefinition>
                {
                    new() { Path = queueA + Path.DirectorySeparatorChar, Recursive = true, Extensions = "md", Enabled = false },
                    new() { Path = queueB, Recursive = true, Extensions = "md", Enabled = true }
                });
            }
            var legacyProfile = Store.ReadLegacyProfile(legacyRoot);
            using (var merged = new Store(Path.Combine(root, "merged-profile")))
            {
                merged.Set("indexFolders026", new List<IndexFolderDefinition> { enabled.Copy() });
                // After the merge there are two entries. queueA keeps its current txt,
                // non-recursive, enabled settings, so the path with the trailing separator matched
                // the existing entry. queueB is added.
                merged.MergeLegacyProfile(legacyProfile);
                var folders = merged.Get("indexFolders026", new List<IndexFolderDefinition>());
                Assert(folders.Count == 2
                    && folders.Single(f => f.Path == queueA).Enabled
                    && folders.Single(f => f.Path == queueA).Extensions == "txt"
                    && !folders.Single(f => f.Path == queueA).Recursive
                    && folders.Any(f => f.Path == queueB && f.Extensions == "md"), "현재 경로 설정 우선·새 경로 병합");
            }
            // Clearing the registrations must leave both the source file and its ready cache in
            // place.
            s.Store.Set("indexFolders026", new List<IndexFolderDefinition>());
            Assert(w.RegisteredIndexFolders.Count == 0 && File.Exists(added) && s.Store.CachedDocument(added)?.Status == "ready", "등록 제거는 원본·기존 검색 데이터 유지");
        }
    }
}
