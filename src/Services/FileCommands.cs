/*
 * The pieces the main window's file commands use around FileService: a batch of moved, copied or
 * renamed items, the folder walk and path scan of a search with the filters they apply, and the
 * gate that lets the search walk wait while a folder is being listed.
 */
using AIExplorer.Core;

namespace AIExplorer.Services;

/// <summary>
/// One item of a batch; Target names the item's new path when it is renamed in place.
/// </summary>
public sealed record MoveRecord(string Path, string? Target = null);

/// <summary>
/// Moves or copies the items into a folder, or renames the one item whose target lies in that
/// folder, through FileService, which records the operation.
/// </summary>
public sealed class BatchOperation(FileService files, string kind, string destination, List<MoveRecord> items) : IDisposable
{
    public Operation Operation { get; private set; } = new() { Type = kind };

    public void Perform(string target, bool move, FileService.ConflictPolicy policy) => Perform(target, move, policy.ToString().ToLowerInvariant());

    /// <summary>
    /// conflict is a FileService conflict choice, e.g. the conflict dialog's "files|folders".
    /// </summary>
    public void Perform(string target, bool move, string conflict)
    {
        Operation = (items is [{ Target: { } name } item] && FileService.Inside(destination, name) && string.Equals(Path.GetDirectoryName(name), Path.GetDirectoryName(item.Path), StringComparison.OrdinalIgnoreCase)
            ? files.ExecuteAsync("rename", [item.Path], Path.GetFileName(name), conflict)
            : files.ExecuteAsync(move ? "move" : "copy", items.Select(i => i.Path), target, conflict)).GetAwaiter().GetResult();
    }

    public void Dispose() { }
}

/// <summary>
/// Lets a search walk give way to folder listings: Pause waits while any listing is reading.
/// </summary>
public sealed class FolderReadGate
{
    private static int reading;
    internal static void Enter() => Interlocked.Increment(ref reading);
    internal static void Exit() => Interlocked.Decrement(ref reading);

    public void Pause(CancellationToken ct)
    {
        while (Volatile.Read(ref reading) > 0)
        {
            ct.ThrowIfCancellationRequested();
            Thread.Sleep(20);
        }
    }
}

/// <summary>
/// Walks a folder tree, without following links, and hands the paths found to batch 512 at a time.
/// </summary>
public sealed class PathScanner(Action<IReadOnlyList<string>> batch, CancellationToken ct)
{
    public Task ScanAsync(string root, bool recursive, CancellationToken token) => Task.Run(() =>
    {
        var pending = new List<string>();
        var folders = new Stack<string>([root]);
        while (folders.TryPop(out var folder))
        {
            try
            {
                foreach (var info in new DirectoryInfo(folder).EnumerateFileSystemInfos())
                {
                    token.ThrowIfCancellationRequested(); ct.ThrowIfCancellationRequested();
                    pending.Add(info.FullName);
                    if (recursive && info is DirectoryInfo && !info.Attributes.HasFlag(FileAttributes.ReparsePoint)) folders.Push(info.FullName);
                    if (pending.Count == 512) { batch(pending); pending = []; }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        if (pending.Count > 0) batch(pending);
    }, token);
}

/// <summary>
/// A path found by PathScanner, as FileService.EnrichSearchMetadata takes it.
/// </summary>
public sealed record ScanResult(string Path) : IScanned<string, ScanResult>
{
    public static ScanResult From(string path) => new(path);
}

public interface IScanned<TSource, TSelf> { static abstract TSelf From(TSource source); }

public static class ScanResults
{
    public static IEnumerable<TResult> As<TResult, TSource>(this IReadOnlyList<TSource> items) where TResult : IScanned<TSource, TResult>
        => items.Select(TResult.From);
}

/// <summary>
/// The search filters a walked entry must pass, the tag checked against its stored metadata as
/// FileService.Filters checks it.
/// </summary>
public static class Files
{
    public static bool Matches(string path, bool folder, SearchOptions options, Store store) =>
        SearchFilters.AllowsPath(path, options) && SearchFilters.MatchesInfo(folder ? new DirectoryInfo(path) : new FileInfo(path), options, string.IsNullOrWhiteSpace(options.Tag) ? null : store.Metadata(path, ""), true);
}
