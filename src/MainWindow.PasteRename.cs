/*
 * Drives this window's file work: opening a folder or a pinned search at start, pasting clipboard
 * or given paths into a folder, renaming one item, and gathering readable documents from a listing
 * for AI analysis. Paste and rename each wrap a BatchOperation in JobAsync on a background task.
 * Each records the resulting Operation in the store's recent list and then refreshes every pane
 * showing an affected folder. Paste asks ConflictDialog for a policy only when a destination
 * already exists, and settles a clipboard cut in a finally block.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Enumeration;
using System.IO.Compression;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Xml;
using Microsoft.Web.WebView2.Core;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using Markdig;

namespace AIExplorer;

public partial class MainWindow
{
    private enum TreeFolderSource
    {
        Folder,
        Favorites,
        Recent
    }
    /// <summary>
    /// A path of the form search:Name runs the pinned preset with that name, taking Name from after
    /// the seven-character prefix. An unknown preset name does nothing, and any other path is
    /// navigated to.
    /// </summary>
    private async Task RunInitialNavigationAsync(string path)
    {
        if (path.StartsWith("search:"))
        {
            var pinned = services.Store.Get("searches", new List<SearchPreset>());
            var pinnedSearch = pinned.FirstOrDefault(s => s.Name == path[7..]);
            if (pinnedSearch is not null)
            {
                SearchBox.Text = pinnedSearch.Query;
                // The preset's options replace the current ones before SearchAsync runs.
                searchOptions = pinnedSearch.Options;
                await SearchAsync();
            }
        }
        else
        {
            await NavigateAsync(path);
        }
    }
    /// <summary>
    /// Returns the documents the AI step will read, the files they came from and the total
    /// candidate count. Excluded holds scopes whose contents must be left out, and token is checked
    /// before each file.
    /// </summary>
    private async Task<FolderAiSources> CollectFolderAiSourcesAsync(
        string prompt,
        FolderListing listing,
        string[] excluded,
        CancellationToken token)
    {
        // Terms are runs of two or more letters or digits, deduplicated case-insensitively; the
        // prompt "Q3 budget q3" yields Q3 and budget.
        var terms = Regex
            .Matches(prompt, @"[\p{L}\p{N}]{2,}")
            .Select(match => match.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            // Keep query construction bounded even if automation sends a huge prompt.
            .Take(24)
            .ToArray();
        // Candidates are local, fully present files of at most 64 MiB with a supported extension
        // that are not AI workbooks or inside an excluded path. A name containing two terms sorts
        // before one containing one; ties go to the newest file, then to the name.
        var candidates = listing.Items
            .Where(entry => !entry.IsDirectory &&
                !entry.IsOnlineOnly &&
                entry.Size <= 64L * 1024 * 1024 &&
                !entry.Name.StartsWith(AiWorkbookPrefix, StringComparison.Ordinal) &&
                DocumentService.Supported.Contains(entry.Extension) &&
                !excluded.Any(path => FileService.Inside(path, entry.Path)))
            .OrderByDescending(entry => terms.Count(term =>
                entry.Name.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .ThenByDescending(entry => entry.ModifiedUtc)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var files = new List<FileEntry>();
        var documents = new List<DocumentData>();
        // Resolve every excluded scope so a symlink/junction-aliased
        // exclusion is still pruned.
        var resolvedExclusions = excluded
            .Select(ShellInterop.FinalPath)
            .ToArray();
        // Only the first FolderAiLimit candidates are tried, and skipped or empty files still use
        // up a slot, while candidates.Length still reports the full count.
        foreach (var entry in candidates.Take(FolderAiLimit))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(entry.Path);
                // Skip file links and anything inside an excluded scope.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 &&
                        info.LinkTarget is not null ||
                    resolvedExclusions.Length > 0 &&
                        IsExcluded(entry.Path, resolvedExclusions)) continue;
                // A file whose document has no segments adds nothing and is dropped.
                var data = await services.Documents.GetAsync(entry.Path, token);
                if (data.Segments.Count == 0) continue;
                files.Add(entry);
                documents.Add(data);
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException
                or InvalidOperationException or XmlException or NotSupportedException)
            {
                // One unreadable or malformed file should not hide all other evidence.
            }
        }
        // An empty result is raised as an input error carrying a hint for the user, rather than
        // returning an empty source set.
        if (documents.Count == 0) throw new AiWorkInputException(
            "현재 폴더에서 읽을 수 있는 문서 본문을 찾지 못했습니다.",
            "문서가 있는 하위 폴더를 열거나 분석할 파일을 선택하세요. 스캔 PDF는 먼저 OCR을 실행해 주세요.");
        return new FolderAiSources(files.ToArray(), documents, candidates.Length);
    }
    /// <summary>
    /// Pastes into target, or into the active pane's location when target is null. When paths is
    /// null the clipboard supplies both the paths and the cut flag, overriding move; explicit paths
    /// use move as given.
    /// </summary>
    private async Task PasteAsync(
        string? target = null,
        bool move = false,
        string[]? paths = null)
    {
        target ??= active.Location;
        if (!Directory.Exists(target)) throw new IOException("붙여넣을 폴더를 먼저 열어 주세요.");
        // A ticket is taken only for clipboard pastes, so explicit paths are never completed as a
        // cut.
        var ticket = paths is null
            ? ClipboardState.Ticket : (uint?)null;
        if (paths is null)
        {
            (paths, move) = FileClipboard.Read();
        }
        if (paths is null || paths.Length == 0) return;
        // Full paths without trailing separators let the comparisons below treat C:\a\ and C:\a as
        // the same item.
        paths = paths.Select(path =>
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))).ToArray();
        // A conflict is a destination that already exists and is not the source itself, so pasting
        // an item back into its own folder does not prompt.
        var exact = paths
            .Select(p => (Source: p,
                          Destination: Path.TrimEndingDirectorySeparator(
                              Path.GetFullPath(Path.Combine(
                                  target, Path.GetFileName(p))))))
            .Where(p => !string.Equals(p.Source, p.Destination,
                StringComparison.OrdinalIgnoreCase) &&
                (File.Exists(p.Destination) || Directory.Exists(p.Destination)))
            .ToArray();
        // With no conflict the policy is keep. The dialog is told whether any folder is involved,
        // and its "files|folders" answer goes to the batch as it is.
        var policy = exact.Length == 0 ? "keep"
            : ConflictChoice.Show(this, exact.Any(p =>
            Directory.Exists(p.Source) || Directory.Exists(p.Destination)));
        if (policy == "cancel") return;
        Operation? pastedOperation = null;
        var destination = target;
        var inputs = paths;
        try
        {
            // The batch runs off the UI thread; pastedOperation is read only after JobAsync
            // returns, to build the status suffixes.
            await JobAsync(move ? "이동" : "복사", _ => Task.Run(() =>
            {
                using var operation = new BatchOperation(services.Files,
                    move ? "move" : "copy",
                    destination, inputs.Select(p => new MoveRecord(p)).ToList());
                operation.Perform(destination, move, policy);
                pastedOperation = operation.Operation;
                services.Store.Save(p => AddRecent(p, operation.Operation, 3000));
            }), true);
        }
        finally
        {
            // A cut taken from the clipboard is settled even when the paste failed.
            if (move && ticket.HasValue)
                await ClipboardState.CompleteMoveAsync(inputs, ticket.Value);
        }
        // The status starts from whatever JobAsync left in StatusText and gains merge and skip
        // notes; two skipped items append a count of 2.
        var status = StatusText.Text;
        if (pastedOperation?.Items.Any(i => i.State == "merged") == true)
            status += " · 폴더 내용 합치기";
        var skipped = pastedOperation?.Items.Count(i => i.State == "skipped") ?? 0;
        if (skipped > 0) status += $" · {skipped}개 건너뜀";
        await RefreshMatchingAsync(destination);
        // After a move, each distinct source folder other than the destination is refreshed too,
        // so panes showing the old location drop the moved items.
        if (move)
        {
            foreach (var source in inputs
                .Select(p => Path.GetDirectoryName(p))
                .Where(p => p is not null)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) continue;
                await RefreshMatchingAsync(source!);
            }
        }
        Notify(status);
    }
    /// <summary>
    /// Renames through a single-item move batch whose conflict policy is Fail, after validating the
    /// name. A case-only change such as a.txt to A.txt skips the existence check because the target
    /// matches the entry's own path.
    /// </summary>
    internal async Task RenameAsync(FileEntry entry, string name)
    {
        FileService.ValidateName(name);
        if (name == entry.Name) return;
        var parent = Path.GetDirectoryName(entry.Path)!;
        var target = Path.Combine(parent, name);
        if (!entry.Path.Equals(target, StringComparison.OrdinalIgnoreCase) &&
            await Task.Run(() => File.Exists(target) || Directory.Exists(target)))
            throw new IOException("같은 이름의 항목이 이미 있습니다.");
        // The preview is cleared if it shows the item, before the move starts.
        if (PreviewPane.Current?.Path == entry.Path) PreviewPane.Empty();
        var panes = new[] { LeftPane, RightPane }
            .Where(p => SameIndexPath(p.Location, parent)).ToArray();
        Operation? operation = null;
        var succeeded = false;
        try
        {
            await JobAsync("이름 변경", _ => Task.Run(() =>
                {
                    using var batch = new BatchOperation(services.Files, "move",
                        parent, [new MoveRecord(entry.Path, target)]);
                    batch.Perform(parent, true, FileService.ConflictPolicy.Fail);
                    operation = batch.Operation;
                    services.Store.Save(p => AddRecent(p, batch.Operation, 3000));
                }), true);
            succeeded = true;
        }
        finally
        {
            try
            {
                // Panes that had the item selected are collected before the refresh.
                var selecting = panes
                    .Where(p => p.Selected.Any(item => SameIndexPath(item.Path, entry.Path)))
                    .ToArray();
                await RefreshMatchingAsync(parent);
                // The new path comes from the first done item in the ledger, and otherwise from
                // FileService.AssertOpen.
                string? result = operation?.Items.FirstOrDefault(i => i.State == "done")?.To;
                // Long-path names and transient Windows shell names can make the
                // exact rename ledger unavailable even though the move succeeded.
                result ??= await Task.Run(() => FileService.AssertOpen(target, operation));
                // Selection moves to the new name only in panes still showing the parent whose
                // selection is empty or holds just the old or new item. A selection changed in the
                // meantime is kept.
                foreach (var pane in selecting) if (pane.Location.Equals(parent, StringComparison.OrdinalIgnoreCase))
                {
                    if (pane.Selected.Count == 0 ||
                        pane.Selected.All(item => SameIndexPath(item.Path, entry.Path) || SameIndexPath(item.Path, result)))
                        pane.Select(result, true);
                }
                UpdateStatus();
            }
            catch when (!succeeded)
            {
                // The failed rename's own error is reported instead.
            }
        }
    }
}
