/*
 * Plans and carries out AI-assisted tidying of a folder. PlanAsync sends eligible entries to the
 * AI service in batches and turns each suggestion into a target subfolder and name according to
 * the options. It then resolves name clashes into OrganizationRow previews. ApplyAsync re-checks
 * each selected row against the fingerprint taken during planning, then creates folders, moves,
 * renames and tags, reporting each operation through a callback. ValidateTarget is the shared
 * guard both methods run on every row.
 */
using System.IO;
using System.Text.RegularExpressions;
using AIExplorer.Core;
using AIExplorer.Interop;

namespace AIExplorer.Services;

/// <summary>
/// Category picks the folder scheme ("extension", "date", "project", or anything else for the AI
/// folder). NameRule picks "keep", "ai" or "template" naming. FolderDepth caps the number of folder
/// segments that ValidateTarget accepts.
/// </summary>
public sealed class OrganizationOptions
{
    public bool RenameExistingFolders { get; set; }
    public bool IncludeBody { get; set; }
    public string Category { get; set; } = "topic";
    public bool MakeFolders { get; set; } = true;
    public string NameRule { get; set; } = "keep";
    public string Template { get; set; } = "{project}_{title}_{date}_{version}";
    public string Prefix { get; set; } = "";
    public string Project { get; set; } = "";
    public string DateFormat { get; set; } = "yyyyMMdd";
    public string Language { get; set; } = "ko";
    public string Instructions { get; set; } = "";
    public int FolderDepth { get; set; } = 2;
    public bool AddTags { get; set; } = true;
    public bool ArchiveOld { get; set; } = true;
}
public sealed class OrganizationSuggestion
{
    public string Id { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Title { get; set; } = "";
    public string Reason { get; set; } = "";
    public List<string> Tags { get; set; } = new();
}
public sealed class OrganizationRow : NotifyObject
{
    /// <summary>
    /// A row is protected when its file's metadata has a non-empty role; such rows stay in place
    /// and must stay unselected.
    /// </summary>
    public bool Protected => File.Meta.Role.Length > 0;
    /// <summary>
    /// The setters are plain auto-properties that raise no change event, so ApplyAsync calls this
    /// after setting Status.
    /// </summary>
    public void Update() { Changed(""); }
    public FileEntry File { get; init; } = new();
    public string Fingerprint { get; init; } = "";
    public bool Selected { get; set; } = true;
    public string Folder { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Reason { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    public string Status { get; set; } = "미리보기";
}
public sealed class AiOrganizationService
{
    private readonly AppServices services;
    private readonly AiService ai;
    /// <summary>
    /// Uses the passed AI provider when one is given, otherwise the application's shared one.
    /// </summary>
    public AiOrganizationService(AppServices services, AiService? provider = null) { this.services = services; ai = provider ?? services.Ai; }
    /// <summary>
    /// Replaces characters Windows forbids in names, and control characters, with spaces, then
    /// trims spaces and trailing dots; null becomes empty.
    /// </summary>
    private static string Clean(string value) => Regex.Replace(value ?? "", @"[<>:""/\\|?*\x00-\x1F]", " ").Trim().TrimEnd('.');
    public async Task<List<OrganizationRow>> PlanAsync(string root, IReadOnlyList<FileEntry> files, OrganizationOptions options, CancellationToken token)
    {
        // Any count outside 1..200 is rejected before any work is done.
        if (files.Count == 0 || files.Count > 200) throw new InvalidOperationException("한 번에 1~200개 파일을 선택하세요.");
        // Only unlinked, unprotected entries go to the AI, and directories only when
        // RenameExistingFolders is set; the others still get rows but keep their place.
        var eligible = files.Where(f => (!f.IsDirectory || options.RenameExistingFolders) && !f.IsLink && f.Meta.Role.Length == 0).ToArray();
        var suggestions = new Dictionary<string, OrganizationSuggestion>(StringComparer.OrdinalIgnoreCase);
        // Fingerprints are taken for every file, ineligible ones too, so ApplyAsync can detect
        // later changes.
        var fingerprints = files.ToDictionary(f => f.Path, f => Fingerprint(f.Path), StringComparer.OrdinalIgnoreCase);
        // Batches of 40 start at offsets 0, 40, 80 and so on; the cap of 200 means at most five AI
        // calls.
        for (var offset = 0; offset < eligible.Length; offset += 40)
        {
            token.ThrowIfCancellationRequested();
            var batch = eligible.Skip(offset).Take(40).ToArray();
            var input = new List<OrganizationInput>();
            foreach (var file in batch)
            {
                token.ThrowIfCancellationRequested();
                var actual = ShellInterop.FinalPath(file.Path);
                // A match against any excluded path, by raw path or by resolved final path, aborts
                // the whole plan rather than skipping the file. This keeps input and batch aligned
                // by index below.
                if (services.Settings.AiExcludedPaths.Any(p => !string.IsNullOrWhiteSpace(p) && (FileService.Inside(p, file.Path) || FileService.Inside(ShellInterop.FinalPath(p), actual)))) throw new InvalidOperationException("외부 AI 분석 제외 파일이 선택되어 있습니다.");
                string body = "";
                // Body text is read only for supported, locally present files when IncludeBody is
                // set, capped at 1800 characters; read failures other than cancellation leave it
                // empty.
                if (!file.IsDirectory && options.IncludeBody && !file.IsOnlineOnly && DocumentService.Supported.Contains(file.Extension))
                    try { var d = await services.Documents.GetAsync(file.Path, token, false, false); body = string.Join("\n", d.Segments.Select(s => s.Text)); if (body.Length > 1800) body = body[..1800]; }
                    catch (OperationCanceledException) { throw; } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (Exception) { }
                // Ids count across batches: the first file of the second batch is F40, so ids
                // never repeat within one plan.
                input.Add(new() { Id = "F" + (offset + input.Count), Name = file.Name, Modified = file.ModifiedUtc.ToString("O"), Extension = file.Extension, Body = body });
            }
            // Up to 60 existing subfolder names of root, excluding _Archive, are sent along with
            // the batch.
            var results = await ai.OrganizeAsync(input, options, Directory.EnumerateDirectories(root).Select(Path.GetFileName).Where(n => n != "_Archive").Take(60).ToArray()!, token);
            // Each input needs exactly one result with its id; a missing result throws here, and
            // SingleOrDefault itself throws on duplicates.
            for (var i = 0; i < input.Count; i++)
                suggestions[batch[i].Path] = results.SingleOrDefault(r => r.Id == input[i].Id) ?? throw new InvalidOperationException("일부 파일의 AI 분류안을 받지 못했습니다.");
        }
        var rows = new List<OrganizationRow>();
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            suggestions.TryGetValue(file.Path, out var suggestion);
            // Ineligible files get a placeholder suggestion titled with their own name.
            suggestion ??= new() { Title = Path.GetFileNameWithoutExtension(file.Name), Reason = "보호 파일 유지" };
            // For example, "extension" turns .pdf into PDF, "date" gives local year and month as
            // two levels, and "project" nests the AI folder under the cleaned project name. With
            // MakeFolders off, files stay in root.
            var folder = options.MakeFolders ? options.Category switch { "extension" => file.Extension.TrimStart('.').ToUpperInvariant(), "date" => file.ModifiedUtc.ToLocalTime().ToString("yyyy") + Path.DirectorySeparatorChar + file.ModifiedUtc.ToLocalTime().ToString("MM"), "project" when options.Project.Length > 0 => Clean(options.Project) + Path.DirectorySeparatorChar + suggestion.Folder, _ => suggestion.Folder } : "";
            // Any NameRule other than keep or ai starts from the raw template text.
            var stem = options.NameRule switch { "keep" => Path.GetFileNameWithoutExtension(file.Name), "ai" => Clean(suggestion.Title), _ => options.Template };
            if (options.NameRule == "template")
            {
                var version = VersionClassifier.Parse(file.Name).Label;
                // The version placeholder becomes empty when the classifier returns its pending
                // label. The topic has slashes flattened to underscores so it stays a single name.
                stem = stem.Replace("{name}", Path.GetFileNameWithoutExtension(file.Name)).Replace("{title}", Clean(suggestion.Title)).Replace("{topic}", Clean(suggestion.Folder.Replace('\\', '_').Replace('/', '_'))).Replace("{project}", Clean(options.Project)).Replace("{date}", file.ModifiedUtc.ToLocalTime().ToString(options.DateFormat)).Replace("{version}", version == "판정 대기" ? "" : version).Replace("{prefix}", Clean(options.Prefix));
                // Runs of two or more underscores, spaces or hyphens collapse to one underscore
                // and the ends are trimmed; with an empty title and version, "P__D_" becomes
                // "P_D".
                stem = Regex.Replace(stem, @"[_\s-]{2,}", "_").Trim('_', ' ', '-');
            }
            else if (options.NameRule != "keep") stem = Clean(options.Prefix) + stem;
            // Under ai naming, an explicit version label the AI title dropped is appended, so
            // Report with v3 gives Report_v3.
            if (options.NameRule == "ai" && file.Version.Explicit && !stem.Contains(file.Version.Label, StringComparison.OrdinalIgnoreCase)) stem += "_" + file.Version.Label;
            if (stem.Length == 0) stem = Path.GetFileNameWithoutExtension(file.Name);
            // Directories ignore NameRule: they get the cleaned prefix plus AI title and are never
            // put into a category folder.
            var finalName = file.IsDirectory ? Clean(options.Prefix + suggestion.Title) : stem + Path.GetExtension(file.Path);
            if (file.IsDirectory) folder = "";
            // Old versions that are not ambiguous go to _Archive under their cleaned version stem,
            // overriding any folder chosen above, directories included.
            if (options.ArchiveOld && file.IsOld && !file.AmbiguousVersion) folder = Path.Combine("_Archive", Clean(file.Version.Stem));
            var row = new OrganizationRow { File = file, Fingerprint = fingerprints[file.Path], Folder = folder, FileName = finalName, Tags = suggestion.Tags, Reason = suggestion.Reason, Selected = file.Meta.Role.Length == 0 };
            // Protected rows and rows without an AI suggestion keep their location and name; only
            // the latter need explicit unselecting, since protected rows start unselected.
            if (row.Protected) { row.Folder = ""; row.FileName = file.Name; row.Status = "보호본 유지"; }
            else if (!suggestions.ContainsKey(file.Path)) { row.Folder = ""; row.FileName = file.Name; row.Selected = false; }
            // Validation runs on every row, so one bad target aborts the whole plan.
            ValidateTarget(root, row, options.FolderDepth);
            rows.Add(row);
        }
        // Only selected rows reserve targets. A target counts as taken if an earlier row reserved
        // it or if anything other than the file itself exists there.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.Where(r => r.Selected))
        {
            var target = Path.Combine(root, row.Folder, row.FileName);
            var counter = 2; var original = row.FileName;
            // The counter starts at 2, so if two rows aim at Report.pdf, the second becomes Report
            // (2).pdf, the next (3), and so on.
            while (!reserved.Add(target) || (!target.Equals(row.File.Path, StringComparison.OrdinalIgnoreCase) && (System.IO.File.Exists(target) || Directory.Exists(target)))) { row.FileName = Path.GetFileNameWithoutExtension(original) + " (" + counter++ + ")" + Path.GetExtension(original); target = Path.Combine(root, row.Folder, row.FileName); }
        }
        return rows;
    }
    /// <summary>
    /// Returns the full target path or throws IOException. It checks that a protected row is not
    /// selected and that the folder is relative with at most maxDepth segments. It also requires
    /// every name to pass FileService.ValidateName, a file to keep its extension
    /// case-insensitively, and the result to stay inside root.
    /// </summary>
    public static string ValidateTarget(string root, OrganizationRow row, int maxDepth = 3)
    {
        if (row.Protected && row.Selected) throw new IOException("보호 파일은 자동 정리에서 제외하세요.");
        if (Path.IsPathRooted(row.Folder)) throw new IOException("분류 폴더는 현재 폴더 안의 상대 경로여야 합니다.");
        var segments = row.Folder.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length > maxDepth) throw new IOException("폴더 단계가 설정한 범위를 초과합니다.");
        foreach (var segment in segments) FileService.ValidateName(segment); FileService.ValidateName(row.FileName);
        if (!row.File.IsDirectory && !Path.GetExtension(row.FileName).Equals(Path.GetExtension(row.File.Path), StringComparison.OrdinalIgnoreCase)) throw new IOException("원래 확장자를 유지하세요.");
        var path = Path.GetFullPath(Path.Combine(root, Path.Combine(segments), row.FileName));
        if (!FileService.Inside(root, path)) throw new IOException("현재 폴더 밖으로 이동할 수 없습니다.");
        return path;
    }
    /// <summary>
    /// Directories are fingerprinted by last-write ticks plus shell identity, files by
    /// DocumentService; ApplyAsync compares the strings exactly.
    /// </summary>
    private static string Fingerprint(string path) => Directory.Exists(path) ? "dir:" + Directory.GetLastWriteTimeUtc(path).Ticks + ":" + ShellInterop.Identity(path) : DocumentService.Fingerprint(path);
    public async Task ApplyAsync(string root, IReadOnlyList<OrganizationRow> rows, OrganizationOptions options, Action<Operation> recorded, Action<int, int>? progress, CancellationToken token)
    {
        // OrderBy on IsDirectory puts files (false) before directories (true).
        var selected = rows.Where(r => r.Selected).OrderBy(r => r.File.IsDirectory).ToArray();
        // This pass changes nothing. Each row must still exist, match its fingerprint, not be a
        // link and not have become protected, so a stale row aborts before any move.
        foreach (var row in selected)
        {
            token.ThrowIfCancellationRequested();
            ValidateTarget(root, row, options.FolderDepth);
            if ((!File.Exists(row.File.Path) && !Directory.Exists(row.File.Path)) || Fingerprint(row.File.Path) != row.Fingerprint || (row.File.IsDirectory ? new DirectoryInfo(row.File.Path).LinkTarget != null : new FileInfo(row.File.Path).LinkTarget != null))
                throw new IOException("분류안 작성 후 파일이 변경되었습니다. 다시 생성하세요: " + row.File.Name);
            if (services.Files.Entry(row.File.Path).Meta.Role.Length > 0) throw new IOException("보호 파일은 정리할 수 없습니다.");
        }
        // Folder and FileName are settable after planning, so duplicate full targets are rejected
        // again here.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in selected)
            if (!targets.Add(ValidateTarget(root, row, options.FolderDepth))) throw new IOException("중복 대상 이름을 수정하세요.");
        var done = 0;
        foreach (var row in selected)
        {
            token.ThrowIfCancellationRequested();
            var target = ValidateTarget(root, row, options.FolderDepth);
            var folder = Path.GetDirectoryName(target)!;
            var sourcePath = row.File.Path;
            // When the target folder is root itself, the relative path is "." and yields no
            // segments.
            var relative = Path.GetRelativePath(root, folder);
            var current = root;
            foreach (var segment in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Where(s => s != "."))
            {
                var next = Path.Combine(current, segment);
                if (!Directory.Exists(next))
                {
                    // Each missing level is created separately, and the matching create operation
                    // is looked up in the store and reported.
                    services.Files.Create(current, segment, true);
                    recorded(services.Store.Operations().First(o => o.Type == "create" && o.Items.Any(i => i.To == next)));
                }
                current = next;
            }
            // A move happens only when the parent folder differs; sourcePath then follows the path
            // the operation reports, so the rename acts on the moved item.
            if (!string.Equals(Path.GetDirectoryName(sourcePath), folder, StringComparison.OrdinalIgnoreCase))
            {
                var op = await services.Files.ExecuteAsync("move", [sourcePath], folder, "keep", token);
                recorded(op);
                sourcePath = op.Items[0].To;
            }
            // The comparison is ordinal, so a change of letter case alone still triggers a rename.
            if (!Path.GetFileName(sourcePath).Equals(row.FileName, StringComparison.Ordinal))
            {
                var op = await services.Files.ExecuteAsync("rename", [sourcePath], row.FileName, "keep", token);
                recorded(op);
                sourcePath = op.Items[0].To;
            }
            // Tags are added rather than replaced, and only when AddTags is set.
            if (options.AddTags && row.Tags.Count > 0) services.Files.UpdateTags([sourcePath], row.Tags, "add", false, token);
            // Progress reports rows completed out of all selected rows; cancellation or an error
            // leaves earlier rows already applied and reported.
            row.Status = "완료"; row.Update(); progress?.Invoke(++done, selected.Length);
        }
    }
}
