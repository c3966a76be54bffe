/*
 * Finds files and folders whose name, or whose name plus stored tags, note and extra values,
 * matches a query, and reads text lines from images with the Windows OCR engine. Search walks the
 * tree under the root when the root exists. Otherwise it checks only paths known to the store, and
 * the same recursive examiner filters and reports each entry. OperationScope carries the current
 * job's id and progress callback along the async flow. PathJobs holds back any job whose paths
 * overlap those of a running job until a lease is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIExplorer.Core;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using FileAttributes = System.IO.FileAttributes;

namespace AIExplorer.Services;

public static class NameSearch
{
    private static readonly HashSet<string> CachedFolders = new(new[] { ".git", "node_modules", "bin", "obj", ".vs" }, StringComparer.OrdinalIgnoreCase);

    public static void Stream(string query, SearchOptions options, FileService files, Store store, Settings settings, Action<FileEntry> found, Action<int>? progress, CancellationToken token)
    {
        if (options.QueryTarget == "body") return;
        // Groups the stored metadata by path, ignoring case, and keeps the last record for each
        // path, so duplicate entries resolve to the later one.
        var metadata = store.AllMeta().GroupBy(m => m.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        var count = 0;
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Examine(FileSystemInfo info)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // Stops an entry from being examined or reported twice, for example when both the
                // metadata and the document stamps list the same file.
                if (!seen.Add(info.FullName)) return;
                // Progress fires on every 128th entry (128, 256, …), counted before the hidden,
                // excluded and tool-folder filters, so skipped entries still count.
                if (++count % 128 == 0) progress?.Invoke(count);
                var isDirectory = (info.Attributes & FileAttributes.Directory) != 0;
                if (!settings.ShowHidden && (info.Attributes & FileAttributes.Hidden) != 0) return;
                if (settings.ExcludedPaths.Any(p => !string.IsNullOrWhiteSpace(p) && FileService.Inside(p, info.FullName))) return;
                if (info.Name.StartsWith(".aiexplorer-", StringComparison.OrdinalIgnoreCase) ||
                    (!options.IncludeArchives && info.Name.Equals("_Archive", StringComparison.OrdinalIgnoreCase))) return;
                metadata.TryGetValue(info.FullName, out var meta);
                // The searchable text is the name followed by tags, note and extra values, joined
                // by spaces; without metadata it is just the name plus a trailing space.
                var haystack = info.Name + " " + (meta == null ? "" : string.Join(" ", meta.Tags) + " " + meta.Note + " " + string.Join(" ", meta.Extra.Values));
                if (SearchFilters.AllowsPath(info.FullName, options) &&
                    SearchFilters.MatchesInfo(info, options, meta, true) &&
                    DocumentService.Matches(options.QueryTarget == "name" ? info.Name : haystack, query)) found(files.Entry(info.FullName));
                // Recursion skips the names in CachedFolders and any entry with a link target,
                // which keeps the walk from following links into loops or elsewhere.
                if (isDirectory && options.Recursive && !CachedFolders.Contains(info.Name) && info.LinkTarget == null) Walk(info.FullName);
            }
            catch (OperationCanceledException) { throw; }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        void Walk(string directory)
        {
            token.ThrowIfCancellationRequested();
            // Each directory is enumerated at most once per search.
            if (!visited.Add(directory)) return;
            try { foreach (var child in new DirectoryInfo(directory).EnumerateFileSystemInfos()) Examine(child); }
            catch (OperationCanceledException) { throw; }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        // With no existing root, candidates come only from stored metadata and then from document
        // stamps; a candidate directory is still walked when Recursive is set.
        if (Directory.Exists(options.Root)) Walk(options.Root);
        else foreach (var meta in metadata.Values)
        {
            token.ThrowIfCancellationRequested();
            try { if (Directory.Exists(meta.Path)) Examine(new DirectoryInfo(meta.Path)); else if (File.Exists(meta.Path)) Examine(new FileInfo(meta.Path)); } catch (IOException) { }
        }
        if (!Directory.Exists(options.Root))
            foreach (var (path, _, _) in store.DocumentStamps(null, token))
            {
                token.ThrowIfCancellationRequested();
                try { if (File.Exists(path)) Examine(new FileInfo(path)); } catch (IOException) { }
            }
        // A final report gives the exact total, since the periodic reports only fire on multiples
        // of 128.
        progress?.Invoke(count);
    }
}

public static class OcrService
{
    public static string[] Languages => OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToArray();
    private static OcrEngine Engine()
    {
        // Prefers a recognizer whose tag starts with "ko"; otherwise it falls back to the user
        // profile languages, and throws when none are available.
        var language = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault(l => l.LanguageTag.StartsWith("ko", StringComparison.OrdinalIgnoreCase));
        return language is null ? OcrEngine.TryCreateFromUserProfileLanguages() ?? throw new InvalidOperationException("이 Windows 환경에 OCR 언어가 준비되어 있지 않습니다.") : OcrEngine.TryCreateFromLanguage(language);
    }
    public static async Task<DocumentData> RecognizeFileAsync(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        return await ReadAsync(stream, path, token);
    }
    public static async Task<DocumentData> RecognizeBytesAsync(byte[] bytes, string path, CancellationToken token)
    {
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream))
        {
            writer.WriteBytes(bytes);
            // StoreAsync commits the bytes into the stream, and DetachStream keeps disposing the
            // writer from closing the stream that is still read below.
            await writer.StoreAsync();
            writer.DetachStream();
        }
        // The stream is rewound because writing left its position at the end, where the decoder
        // would find no data.
        stream.Seek(0);
        return await ReadAsync(stream, path, token);
    }
    private static async Task<DocumentData> ReadAsync(IRandomAccessStream stream, string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var engine = Engine();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Downscales only, never upscales: if the engine limit were 2000 and the image 4000×1000,
        // scale is 0.5, giving 2000×500; smaller images keep scale 1.
        var scale = Math.Min(1.0, OcrEngine.MaxImageDimension / (double)Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        // Rounding can reach zero for very thin images, so each side is held at 1 pixel or more.
        var transform = new BitmapTransform { ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)), ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)) };
        using var bitmap = await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, transform, Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        token.ThrowIfCancellationRequested();
        var result = await engine.RecognizeAsync(bitmap);
        var data = new DocumentData { Path = path };
        // OCR 라인의 행 번호를 `Line` 필드로 직접 저장해 원본 텍스트 대조 하이라이팅과 일치시킨다.
        var line = 0;
        foreach (var recognized in result.Lines)
        {
            var text = recognized.Text;
            if (string.IsNullOrWhiteSpace(text)) continue;
            // The counter only advances for non-blank lines, so ids and Line numbers run S1, S2, …
            // without gaps.
            data.Segments.Add(new Segment { Id = "S" + (++line), Line = line, Label = $"OCR {line}행 · 원본 대조", Text = text });
        }
        return data;
    }
}

// 현재 백그라운드 작업의 ID와 진행 보고 콜백을 실행 흐름에 묶어,
// 서비스 생성자에 UI 의존성을 추가하지 않고도 진행 상황을 보고할 수 있게 한다.
public sealed class OperationScope : IDisposable
{
    /// <summary>
    /// AsyncLocal makes the scope follow the async flow, so awaited work sees the scope that was
    /// active where it started.
    /// </summary>
    private static readonly AsyncLocal<OperationScope?> current = new();
    private readonly OperationScope? previous;
    public static OperationScope? Current => current.Value;
    public string Id { get; }
    public Action<JobProgress>? Progress { get; }
    public OperationScope(string id, Action<JobProgress>? progress)
    {
        Id = id;
        Progress = progress;
        previous = current.Value;
        current.Value = this;
    }
    /// <summary>
    /// Dispose restores the scope that was current at construction, so nested scopes must be
    /// disposed in reverse order of creation.
    /// </summary>
    public void Dispose() => current.Value = previous;
    /// <summary>
    /// Does nothing when there is no active scope or it has no callback.
    /// </summary>
    public static void Report(JobProgress value) => Current?.Progress?.Invoke(value);
}

// 경로가 겹치는 작업은 동시에 실행하지 않는다. 무관한 경로의 작업은 병렬로 둔다.
// 부모-자식 경로도 겹치는 것으로 보아 같은 파일을 동시에 쓰지 못하게 한다.
public sealed class PathJobs
{
    private readonly object gate = new();
    private readonly List<Lease> active = new();
    private TaskCompletionSource<bool> changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public async Task<IDisposable> AcquireAsync(IEnumerable<string> paths, CancellationToken token)
    {
        // Blank paths are dropped, and the rest are made absolute and de-duplicated ignoring case;
        // an empty result can never conflict.
        var normalized = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var reported = false;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            Task wait;
            lock (gate)
            {
                // Overlap is checked in both directions, so a job on a folder waits for a job on
                // any file inside it, and the reverse also holds.
                var conflict = active.Any(job => job.Paths.Any(a => normalized.Any(p => FileService.Inside(a, p) || FileService.Inside(p, a))));
                if (!conflict)
                {
                    var lease = new Lease(this, normalized);
                    active.Add(lease);
                    return lease;
                }
                // The signal task is captured inside the lock, so a release that happens after the
                // lock is left still completes the task awaited below.
                wait = changed.Task;
            }
            // The wait message is reported once per acquire, not on every retry.
            if (!reported)
            {
                OperationScope.Report(new JobProgress { Type = "wait", Current = "같은 원본 또는 대상의 다른 작업이 끝나기를 기다리고 있습니다." });
                reported = true;
            }
            // Waking up only means some lease was released; the loop checks for conflicts again
            // and may wait again.
            await wait.WaitAsync(token);
        }
    }
    private sealed class Lease : IDisposable
    {
        private readonly PathJobs owner;
        private bool disposed;
        public string[] Paths { get; }
        public Lease(PathJobs owner, string[] paths) { this.owner = owner; Paths = paths; }
        public void Dispose()
        {
            lock (owner.gate)
            {
                // Repeated Dispose calls are ignored, so a lease is removed and signalled only
                // once.
                if (disposed) return;
                disposed = true;
                owner.active.Remove(this);
                // 대기 중인 작업들이 공유하는 해제 신호를 완료하고,
                // 새 대기자는 다음 신호를 받도록 새 완료 소스로 교체한다.
                var pulse = owner.changed;
                // The signal is swapped before it is completed, so later waiters take the fresh
                // task; RunContinuationsAsynchronously keeps woken waiters from running inside
                // this lock.
                owner.changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                pulse.TrySetResult(true);
            }
        }
    }
}
