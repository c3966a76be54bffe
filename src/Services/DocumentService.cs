/*
 * Extracts text from office files, PDFs, Korean word-processor files, images and plain text into
 * numbered segments, caches them per file, and searches the cache. GetAsync checks size and the
 * cached fingerprint, then calls ExtractAsync, which chooses a reader by extension. IndexAsync
 * walks folders and calls GetAsync for each file. It records a status for files it cannot prepare
 * and reports progress after every file. SearchStreamingAsync first checks the store's candidates,
 * then re-extracts stored documents whose size or write time changed. Both paths go through one
 * local filter that emits a FileEntry with an excerpt around the earliest query term.
 */
using System.IO.Compression;
using System.Text;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using AIExplorer.Core;
using AIExplorer.Interop;

namespace AIExplorer.Services;

public sealed class DocumentService(Store store, Func<Settings> settings, string root)
{
    /// <summary>
    /// Files with these extensions go to ExtractAsync during indexing; any other extension is
    /// recorded as "unsupported" without being read.
    /// </summary>
    public static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    { ".txt", ".md", ".csv", ".tsv", ".log", ".json", ".xml", ".html", ".htm", ".pdf", ".docx", ".pptx", ".xlsx", ".hwp", ".hwpx", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };
    /// <summary>
    /// At most two indexing runs proceed at once; a third waits in IndexAsync until one releases.
    /// </summary>
    private readonly SemaphoreSlim indexing = new(2, 2);
    public event Action<JobProgress>? Progress;

    /// <summary>
    /// Produces "length:ticks:identity", e.g. "2048:638000000000000000:" followed by the shell
    /// identity; SearchStreamingAsync later compares only the first two fields against the file on
    /// disk.
    /// </summary>
    public static string Fingerprint(string p)
    {
        var i = new FileInfo(p);
        return $"{i.Length}:{i.LastWriteTimeUtc.Ticks}:{ShellInterop.Identity(p)}";
    }

    /// <summary>
    /// Opens and immediately disposes the file so an unreadable or missing path throws before any
    /// parsing; the share flags let other processes keep writing or deleting while it is probed.
    /// </summary>
    private static void Readable(string p)
    {
        using var stream = File.Open(p, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    /// <summary>
    /// Returns the cached document when its fingerprint matches and it was ready, unless force is
    /// set; any exception before SaveDocument leaves the cache entry unchanged.
    /// </summary>
    public async Task<DocumentData> GetAsync(string p, CancellationToken token = default, bool force = false, bool ocrPdf = false)
    {
        p = Path.GetFullPath(p);
        Readable(p);
        var info = new FileInfo(p);
        // 64L * 1024 * 1024 is 67,108,864 bytes; larger files throw before any extraction or cache
        // lookup.
        if (info.Length > 64L * 1024 * 1024) throw new IOException("본문 분석은 파일당 64MB까지 지원합니다.");
        var fp = Fingerprint(p);
        var cached = store.CachedDocument(p);
        if (!force && cached?.Fingerprint == fp && cached.Status == "ready") return cached;
        var doc = await ExtractAsync(p, token, ocrPdf);
        doc.Fingerprint = fp;
        // Blank segments are dropped before numbering, so ids stay contiguous: three kept segments
        // become S1, S2, S3 even if blanks sat between them.
        doc.Segments = [.. doc.Segments.Where(s => !string.IsNullOrWhiteSpace(s.Text))];
        for (var i = 0; i < doc.Segments.Count; i++) doc.Segments[i].Id = "S" + (i + 1);
        if (doc.Characters > 12_000_000) throw new IOException("본문이 너무 길어 검색 준비를 완료하지 못했습니다.");
        // A file that yields no text is still saved, with status "empty", so it is not treated as
        // ready by searches.
        doc.Status = doc.Segments.Count > 0 ? "ready" : "empty";
        store.SaveDocument(doc);
        return doc;
    }

    /// <summary>
    /// Dispatches on the lower-cased extension; Korean word-processor files and images are handed
    /// whole to their services, and everything else is split into segments here.
    /// </summary>
    public async Task<DocumentData> ExtractAsync(string p, CancellationToken token = default, bool ocrPdf = false)
    {
        var ext = Path.GetExtension(p).ToLowerInvariant();
        var doc = new DocumentData { Path = p };
        if (ext is ".hwp" or ".hwpx") return await RhwpService.TextAsync(p, token);
        if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff") return await OcrService.RecognizeFileAsync(p, token);
        if (ext == ".pdf")
        {
            using var pdf = new PdfiumDocument(p);
            for (var i = 0; i < pdf.PageCount; i++)
            {
                token.ThrowIfCancellationRequested();
                var pageText = pdf.Text(i);
                // A page with no text layer is rendered and recognized only when ocrPdf is set;
                // otherwise it contributes no segment.
                if (string.IsNullOrWhiteSpace(pageText) && ocrPdf)
                {
                    var image = pdf.Render(i, 1500, 0);
                    // The rendered page is encoded to PNG in memory because the OCR service takes
                    // a byte array.
                    var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image.Bitmap));
                    using var memory = new MemoryStream(); encoder.Save(memory);
                    var ocr = await OcrService.RecognizeBytesAsync(memory.ToArray(), p, token);
                    pageText = string.Join("\n", ocr.Segments.Select(s => s.Text));
                }
                // Page numbers are 1-based, so the first page gets Page 1 and the label prefix
                // "1".
                if (!string.IsNullOrWhiteSpace(pageText)) doc.Segments.Add(new Segment { Page = i + 1, Label = $"{i + 1}페이지" + (ocrPdf ? " · OCR 포함" : ""), Text = pageText });
            }
            return doc;
        }
        if (ext is ".docx" or ".pptx" or ".xlsx")
        {
            using var zip = ZipFile.OpenRead(p);
            // Sums the uncompressed entry sizes before reading any part, so an archive that
            // expands past 96 MB is rejected without inflating it.
            if (zip.Entries.Sum(e => e.Length) > 96L * 1024 * 1024) throw new IOException("문서의 압축 해제 내용이 96MB를 초과합니다.");
            if (ext == ".docx")
            {
                // Reads the main body plus header, footer, footnote, endnote and comment parts,
                // e.g. word/header2.xml; other entries are ignored.
                foreach (var entry in zip.Entries.Where(e => e.FullName == "word/document.xml" || System.Text.RegularExpressions.Regex.IsMatch(e.FullName, @"^word/(header\d+|footer\d+|footnotes|endnotes|comments)\.xml$")))
                {
                    var xml = Read(entry.FullName, zip); var n = 0;
                    // n counts every paragraph, including empty ones, so "문단 5" is the fifth
                    // paragraph of that part even when earlier ones were skipped.
                    foreach (var paragraph in xml.Descendants().Where(x => x.Name.LocalName == "p")) { token.ThrowIfCancellationRequested(); n++; var t = Text(paragraph); if (t.Length > 0) doc.Segments.Add(new() { Label = (entry.FullName == "word/document.xml" ? "본문" : Path.GetFileNameWithoutExtension(entry.FullName)) + $" 문단 {n}", Text = t }); }
                }
            }
            if (ext == ".pptx")
            {
                var relXml = Read("ppt/_rels/presentation.xml.rels", zip);
                // Maps relationship Id to Target so slide ids in presentation.xml can be turned
                // into part paths.
                var rels = relXml.Descendants().Where(x => x.Name.LocalName == "Relationship").ToDictionary(x => (string?)x.Attribute("Id") ?? "", x => (string?)x.Attribute("Target") ?? "");
                var presentation = Read("ppt/presentation.xml", zip);
                // Slide order follows the sldId list, not zip entry order; the namespaced id
                // attribute (the relationship id) is chosen over the plain numeric id, and slides
                // without a matching relationship are skipped.
                var parts = presentation.Descendants().Where(x => x.Name.LocalName == "sldId")
                    .Select(x => x.Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && a.Name.NamespaceName.Length>0)?.Value ?? "")
                    .Select(id => rels.TryGetValue(id, out var t) ? ResolvePart("ppt", t) : "").Where(x => x.Length > 0);
                var i = 0; foreach (var part in parts)
                {
                    token.ThrowIfCancellationRequested(); i++; var slide = Read(part, zip);
                    // A slide with no text still adds a segment here; GetAsync removes it
                    // afterwards.
                    doc.Segments.Add(new() { Page = i, Label = $"슬라이드 {i}", Text = string.Join("\n", slide.Descendants().Where(x => x.Name.LocalName == "p").Select(Text)) });
                }
            }
            if (ext == ".xlsx")
            {
                // Shared strings are indexed by position; a workbook without that part gets an
                // empty list, so every shared-string lookup falls through to the raw value.
                var shared = zip.GetEntry("xl/sharedStrings.xml") is null ? new List<string>() : Read("xl/sharedStrings.xml", zip).Descendants().Where(x => x.Name.LocalName == "si").Select(Text).ToList();
                var relXml = Read("xl/_rels/workbook.xml.rels", zip);
                var rels = relXml.Descendants().Where(x => x.Name.LocalName == "Relationship").ToDictionary(x => (string?)x.Attribute("Id") ?? "", x => (string?)x.Attribute("Target") ?? "");
                var workbook = Read("xl/workbook.xml", zip);
                foreach (var sheet in workbook.Descendants().Where(x => x.Name.LocalName == "sheet"))
                {
                    token.ThrowIfCancellationRequested();
                    var name = (string?)sheet.Attribute("name") ?? "시트";
                    var rid = sheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && a.Name.NamespaceName.Length>0)?.Value ?? "";
                    if (!rels.TryGetValue(rid, out var target)) continue;
                    foreach (var c in Read(ResolvePart("xl", target), zip).Descendants().Where(x => x.Name.LocalName == "c"))
                    {
                        // Takes the cell's v value, or for inline strings the concatenated t text;
                        // r is the cell reference such as "B2".
                        var r = (string?)c.Attribute("r") ?? ""; var v = c.Elements().FirstOrDefault(x => x.Name.LocalName == "v")?.Value ?? Text(c);
                        // For t="s" the value is an index, e.g. v "3" becomes shared[3];
                        // out-of-range or non-numeric indexes keep the raw value.
                        if ((string?)c.Attribute("t") == "s" && int.TryParse(v, out var si) && si >= 0 && si < shared.Count) v = shared[si];
                        if (!string.IsNullOrWhiteSpace(v)) doc.Segments.Add(new() { Sheet = name, Cell = r, Label = $"{name}!{r}", Text = v });
                    }
                }
            }
            return doc;
        }
        // Extensions reaching this point are read as text; anything else not in Supported throws.
        if (!Supported.Contains(ext)) throw new NotSupportedException("본문 추출을 지원하지 않는 형식입니다.");
        var bytes = await File.ReadAllBytesAsync(p, token);
        string text;
        // Strict UTF-8 decoding throws on invalid bytes, which triggers the fallback; a leading
        // BOM character is stripped.
        try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { text = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE ? Encoding.Unicode.GetString(bytes) : bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF ? Encoding.BigEndianUnicode.GetString(bytes) : Encoding.GetEncoding(949).GetString(bytes); }
        // Script and style blocks are removed first (the \1 backreference pairs each closing tag
        // with its opening one), remaining tags become spaces, then entities are decoded.
        if (ext is ".html" or ".htm") text = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(text, "<(script|style)\\b[\\s\\S]*?</\\1>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase), "<[^>]+>", " "));
        var lines = System.Text.RegularExpressions.Regex.Split(text, @"\r?\n");
        // Empty lines are skipped but keep their number, so text on the third physical line is
        // labelled "3행" regardless of blank lines above.
        for (var i = 0; i < lines.Length; i++) if (lines[i].Length > 0) doc.Segments.Add(new() { Line = i + 1, Label = $"{i + 1}행", Text = lines[i] });
        return doc;
    }
    /// <summary>
    /// Resolves a relationship target relative to its folder through a URI with a placeholder host:
    /// "ppt" with "slides/slide1.xml" gives "ppt/slides/slide1.xml", and "../x.xml" climbs out of
    /// the folder; percent escapes are decoded.
    /// </summary>
    private static string ResolvePart(string directory, string target) { var uri = new Uri(new Uri("https://office.local/" + directory + "/"), target); return Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')); }
    private static XDocument Read(string name, ZipArchive zip)
    {
        // A missing part throws InvalidDataException, which aborts extraction of the whole file.
        using var s = zip.GetEntry(name)?.Open() ?? throw new InvalidDataException("문서 구조가 올바르지 않습니다: " + name);
        // DTDs are prohibited and no resolver is set, so the XML cannot pull in external entities.
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = System.Xml.XmlReader.Create(s, settings);
        return XDocument.Load(reader);
    }
    /// <summary>
    /// Joins the text of every descendant named t in any namespace, with no separator between runs.
    /// </summary>
    internal static string Text(XElement element) => string.Concat(element.Descendants().Where(x => x.Name.LocalName == "t").Select(x => x.Value));

    /// <summary>
    /// Blank roots in the settings list are ignored rather than treated as matching everything.
    /// </summary>
    private static bool Excluded(string p, IEnumerable<string> roots) => roots.Where(r => !string.IsNullOrWhiteSpace(r)).Any(r => FileService.Inside(r, p));
    public Task<JobProgress> IndexAsync(string folder, bool includeArchives, CancellationToken token) => IndexAsync(folder, includeArchives, token, true, "");
    public async Task<JobProgress> IndexAsync(string folder, bool includeArchives, CancellationToken token, bool recursive, string extensions)
    {
        // Waiting happens before the try, so a cancellation during the wait propagates as an
        // exception instead of returning a cancelled result.
        await indexing.WaitAsync(token);
        var result = new JobProgress { Type = "index" };
        // An empty extension filter leaves formats empty, which later means every file is
        // considered.
        var formats = SearchFilters.Extensions(extensions).Select(e => "." + e).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            var dir = Path.GetFullPath(folder);
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("검색 준비할 폴더를 찾지 못했습니다: " + dir);
            // An excluded start folder yields a result with zero counts instead of an error.
            if (!Excluded(dir, settings().ExcludedPaths)) await Scan(dir);
            async Task Scan(string dir)
            {
                token.ThrowIfCancellationRequested();
                FileSystemInfo[] entries;
                // The listing is materialized up front; a folder that cannot be listed counts as
                // one failure and is skipped.
                try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToArray(); }
                catch { result.Failed++; return; }
                foreach (var item in entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Skips links, tool and build folders, the app's own ".aiexplorer-" entries,
                    // "_Archive" unless archives are included, and configured exclusions, all
                    // before recursion.
                    if (item.LinkTarget is not null || item.Name is ".git" or "node_modules" or "bin" or "obj" || item.Name.StartsWith(".aiexplorer-", StringComparison.OrdinalIgnoreCase) || (!includeArchives && item.Name == "_Archive") || Excluded(item.FullName, settings().ExcludedPaths)) continue;
                    if ((item.Attributes & FileAttributes.Directory) != 0) { if (recursive) await Scan(item.FullName); continue; }
                    if (formats.Count > 0 && !formats.Contains(item.Extension)) continue;
                    // Done counts every file that passed the filters, whatever its outcome, so
                    // Done equals Ready + OnlineOnly + Unsupported + Failed + non-ready statuses.
                    result.Done++; result.Current = item.FullName;
                    var stored = "";
                    try
                    {
                        if (ShellInterop.Availability(item.FullName) == "online-only") { stored = "online-only"; result.OnlineOnly++; }
                        else if (!Supported.Contains(item.Extension)) { stored = "unsupported"; result.Unsupported++; }
                        else { var doc = await GetAsync(item.FullName, token); if (doc.Status == "ready") result.Ready++; else stored = doc.Status; }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { result.Failed++; store.SaveDocument(new() { Path = item.FullName, Status = "failed", Error = ex.Message }); }
                    // Only online-only files get a retry hint as the error text; unsupported and
                    // empty files get an empty error.
                    if (stored.Length > 0) store.SaveDocument(new() { Path = item.FullName, Status = stored, Error = stored == "online-only" ? "원본을 내려받은 뒤 다시 검색 준비를 실행해 주세요." : "" });
                    // The same mutable result object is passed on every report, so listeners see
                    // running totals.
                    Progress?.Invoke(result);
                }
            }
        }
        catch (OperationCanceledException) { result.Cancelled = true; }
        finally { indexing.Release(); }
        return result;
    }
    /// <summary>
    /// Builds OR-groups of AND terms: `alpha -beta OR "gamma delta"` gives [[(false, alpha), (true,
    /// beta)], [(false, gamma delta)]]; quotes keep a phrase as one term and AND is implicit.
    /// </summary>
    public static List<List<(bool Negated, string Text)>> ParseQuery(string query)
    {
        var groups = new List<List<(bool, string)>> { new() };
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(query, "\"[^\"]+\"|\\S+"))
        {
            var value = m.Value;
            if (value.Equals("OR", StringComparison.OrdinalIgnoreCase)) { groups.Add(new()); continue; }
            if (value.Equals("AND", StringComparison.OrdinalIgnoreCase)) continue;
            var negated = value.StartsWith('-'); var text = (negated ? value[1..] : value).Trim('"');
            groups[^1].Add((negated, text));
        }
        // Empty groups, e.g. from a leading or doubled OR, are dropped.
        return groups.Where(g => g.Count > 0).ToList();
    }
    public static bool Matches(string text, string query)
    {
        var groups = ParseQuery(query);
        // True when some group has all its terms satisfied, compared case-insensitively as
        // substrings; an empty query matches any text.
        return groups.Count == 0 || groups.Any(g => g.All(t => t.Negated ? !text.Contains(t.Text, StringComparison.OrdinalIgnoreCase) : text.Contains(t.Text, StringComparison.OrdinalIgnoreCase)));
    }
    public async Task<List<FileEntry>> SearchAsync(string query, SearchOptions options, CancellationToken token)
    {
        var rows = new List<FileEntry>();
        // Collects every streamed match before version classification, which needs the full list.
        await SearchStreamingAsync(query, options, rows.Add, null, token);
        VersionClassifier.Classify(rows, settings().VersionRule);
        return rows;
    }
    public async Task SearchStreamingAsync(string query, SearchOptions options, Action<FileEntry> found, Action<int>? checkedFiles, CancellationToken token)
    {
        // Name-only queries and folder-only listings have no content results here.
        if (options.QueryTarget == "name" || options.EntryKind == "folders") return;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only positive terms from all groups are kept; they locate the excerpt, not the match
        // itself.
        var terms = ParseQuery(query).SelectMany(g => g).Where(t => !t.Negated).Select(t => t.Text).ToArray();
        var checkedCount = 0;
        bool Pass(string path)
        {
            if (Excluded(path, settings().ExcludedPaths)) return false;
            if (!SearchFilters.AllowsPath(path, options)) return false;
            // A path is treated as archived when any directory component equals "_Archive".
            if (!options.IncludeArchives && path.Split(Path.DirectorySeparatorChar).Contains("_Archive", StringComparer.OrdinalIgnoreCase)) return false;
            // In non-recursive mode only files directly inside Root pass, compared ignoring a
            // trailing separator.
            if (!options.Recursive && !string.IsNullOrWhiteSpace(options.Root) && !string.Equals(Path.GetDirectoryName(path), Path.TrimEndingDirectorySeparator(options.Root), StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
        async Task Consider(DocumentData cached)
        {
            token.ThrowIfCancellationRequested();
            if (!Pass(cached.Path)) return;
            try
            {
                var info = new FileInfo(cached.Path);
                // Cheap file-info filters run before metadata is loaded; the second MatchesInfo
                // call below repeats them with metadata.
                if (!info.Exists || (!settings().ShowHidden && (info.Attributes & FileAttributes.Hidden) != 0) || !SearchFilters.MatchesInfo(info, options, null, false)) return;
                Readable(cached.Path);
                // A ready entry whose fingerprint no longer matches is re-extracted so matching
                // uses current text.
                var doc = cached.Status == "ready" && cached.Fingerprint != Fingerprint(cached.Path)
                    ? await GetAsync(cached.Path, token) : cached;
                if (options.QueryTarget == "body" && (doc.Status != "ready" || doc.Segments.Count == 0)) return;
                var identity = ShellInterop.Identity(cached.Path);
                var meta = store.Metadata(cached.Path, identity);
                if (!SearchFilters.MatchesInfo(info, options, meta, true)) return;
                // Metadata matching covers file name, tags, note, extra values and the body text
                // together.
                var metadata = $"{info.Name} {string.Join(" ", meta.Tags)} {meta.Note} {string.Join(" ", meta.Extra.Values)} {string.Join("\n", doc.Segments.Select(s => s.Text))}";
                var bodyText = string.Join("\n", doc.Segments.Select(s => s.Text));
                if (!Matches(options.QueryTarget == "body" ? bodyText : metadata, query)) return;
                // The excerpt comes from the first segment containing any positive term; a query
                // of only exclusions leaves hit null and the snippet empty.
                var hit = doc.Segments.FirstOrDefault(s => terms.Any(t => s.Text.Contains(t, StringComparison.OrdinalIgnoreCase)));
                var snippet = "";
                if (hit is not null)
                {
                    var index = terms.Select(t => hit.Text.IndexOf(t, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
                    // Starts 60 characters before the earliest term and takes up to 280
                    // characters: a term at index 100 gives start 40 and text from 40 to 319,
                    // prefixed with an ellipsis.
                    var start = Math.Max(0, index - 60); snippet = (start > 0 ? "…" : "") + hit.Text.Substring(start, Math.Min(280, hit.Text.Length - start));
                }
                found(new()
                {
                    Path = info.FullName,
                    Name = info.Name,
                    Identity = identity,
                    Extension = info.Extension.ToLowerInvariant(),
                    ModifiedUtc = info.LastWriteTimeUtc,
                    Size = info.Length,
                    Meta = meta,
                    Icon = ShellInterop.Icon(info.FullName),
                    Hit = hit,
                    Snippet = snippet
                });
            }
            catch (OperationCanceledException) { throw; }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            catch (Exception) { }
        }

        // The store's candidates are checked first; seen records them so the second pass does not
        // revisit them.
        foreach (var cached in store.SearchCandidates(query, string.IsNullOrWhiteSpace(options.Root)?null:options.Root, token))
        {
            token.ThrowIfCancellationRequested();
            seen.Add(cached.Path);
            await Consider(cached);
            checkedFiles?.Invoke(++checkedCount);
        }
        foreach (var item in store.DocumentStamps(string.IsNullOrWhiteSpace(options.Root) ? null : options.Root, token))
        {
            token.ThrowIfCancellationRequested();
            // The second pass only looks at ready documents the candidate query did not return.
            if (seen.Contains(item.Path) || item.Status != "ready" || !Pass(item.Path)) continue;
            try
            {
                var info = new FileInfo(item.Path);
                if (!info.Exists) continue;
                var stamp = item.Fingerprint.Split(':');
                // Compares only the length and tick fields of the stored fingerprint; a file with
                // the same size and write time is left alone.
                var unchanged = stamp.Length > 1 && stamp[0] == info.Length.ToString() && stamp[1] == info.LastWriteTimeUtc.Ticks.ToString();
                if (!unchanged)
                {
                    // Re-extracting refreshes the stored text, which may now match even though the
                    // stale text did not.
                    var changed = await GetAsync(item.Path, token);
                    await Consider(changed);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            catch (Exception) { }
            // Counts only entries that were examined, not ones skipped above or missing from disk.
            checkedFiles?.Invoke(++checkedCount);
        }
    }
}
