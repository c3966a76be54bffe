/*
 * Reads the documents of a folder for a folder-wide AI request. SourceText picks the words of a
 * request and scores a file against them; AiDocumentReader turns one file into markdown
 * (headings for pages, slides and sheets, tables as pipe rows, each place of the file after a line
 * of the label the preview gives it) within fixed size limits, and
 * AiDocumentSource carries that text, or the note of why a file was left out, to the request.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AIExplorer.Core;

namespace AIExplorer.Services;

internal sealed record SourceCandidate(string Path, string Name, long Size, DateTime Modified, bool Eligible, int Score);

/// <summary>
/// Source is the file's path for a document that was read, or its name for one left out.
/// </summary>
internal sealed record AiDocumentSource(string Text, string Source, bool Excluded = false)
{
    /// <summary>
    /// Each non-blank line becomes a segment labelled with the place line above it, so a source
    /// link opens the preview at that place; lines above the first place line get no label.
    /// </summary>
    internal DocumentData Document
    {
        get
        {
            var document = new DocumentData { Path = Source, Status = Excluded ? "excluded" : "ready" };
            var label = "";
            foreach (var line in Text.Split('\n').Select(line => line.TrimEnd('\r')))
            {
                if (line.StartsWith(AiDocumentReader.Place)) label = line[1..];
                else if (line.Trim().Length > 0)
                    document.Segments.Add(new Segment { Id = "S" + (document.Segments.Count + 1), Label = label, Text = line });
            }
            return document;
        }
    }
}

internal static class SourceText
{
    private static readonly string[] Particles = ["에서", "으로", "에게", "까지", "부터", "처럼", "보다", "의", "을", "를", "은", "는", "이", "가", "에", "로", "와", "과", "도", "만"];
    /// <summary>Words that ask for the work itself rather than naming what to look for.</summary>
    private static readonly HashSet<string> Commands = new(StringComparer.OrdinalIgnoreCase)
    {
        "현재", "폴더", "문서", "파일", "전체", "모든", "모두", "전부", "검토", "검토하고", "정리", "정리해", "요약", "요약해", "분석", "분석해",
        "저장", "저장해", "만들어", "작성", "작성해", "엑셀", "주세요", "해주세요", "알려", "알려줘", "찾아", "찾아줘", "해줘", "그리고", "내용",
        "the", "and", "all", "in", "of", "to", "for", "this", "folder", "files", "documents", "excel", "xlsx", "save", "create", "export", "please"
    };

    /// <summary>
    /// The words of a request that can match a file: runs of letters or digits with a trailing
    /// Korean particle taken off, without command words, once each. "승인 절차를 검토해 주세요" gives
    /// 승인, 절차.
    /// </summary>
    internal static IEnumerable<string> CommandTerms(string prompt) => Regex.Matches(prompt, @"[\p{L}\p{N}]+")
        .Select(match => Stem(match.Value))
        .Where(term => term.Length >= 2 && !Commands.Contains(term))
        .Distinct(StringComparer.OrdinalIgnoreCase);

    private static string Stem(string word)
    {
        if (Commands.Contains(word)) return word;
        var particle = Particles.FirstOrDefault(p => word.Length > p.Length + 1 && word.EndsWith(p, StringComparison.Ordinal));
        return particle is null ? word : word[..^particle.Length];
    }

    /// <summary>
    /// A match in the name counts most, then the kind of document, then the folder path, then the
    /// size and date text; no match gives 0.
    /// </summary>
    internal static int Score(string query, string path, string name, string meta, string type)
    {
        bool Has(string text) => text.Contains(query, StringComparison.OrdinalIgnoreCase);
        return (Has(name) ? 8 : 0) + (Has(type) ? 3 : 0) + (Has(Path.GetDirectoryName(path) ?? "") ? 2 : 0) + (Has(meta) ? 1 : 0);
    }

    /// <summary>Words a user may use for the kind of document, followed by a space.</summary>
    internal static string Type(string path) => AiDocumentReader.Extension(path) switch
    {
        ".xlsx" or ".xls" or ".csv" or ".tsv" => "엑셀 스프레드시트 표 ",
        ".docx" or ".doc" => "워드 문서 ",
        ".pptx" or ".ppt" => "파워포인트 발표 슬라이드 ",
        ".pdf" => "PDF ",
        ".hwp" or ".hwpx" => "한글 한컴 ",
        ".html" or ".htm" => "웹 페이지 ",
        ".json" or ".xml" => "데이터 ",
        _ => "텍스트 메모 "
    };
}

internal static class AiDocumentReader
{
    internal const int MaxDocuments = 40;
    internal const int MaxHelperDocuments = 4;
    internal const long MaxDocumentBytes = 20L * 1024 * 1024;
    internal const long MaxSourceBytes = 60L * 1024 * 1024;
    /// <summary>Characters of markdown kept from one document.</summary>
    private const int MaxCharacters = 200_000;
    /// <summary>
    /// Starts a place line: the label the preview gives the text that follows ("N행", "N페이지",
    /// "슬라이드 N", "본문 문단 N", "Sheet!A1"), which AiDocumentSource puts on its segments.
    /// </summary>
    internal const char Place = '\u001F';

    internal static readonly IReadOnlySet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { ".txt", ".md", ".csv", ".tsv", ".log", ".json", ".xml", ".html", ".htm", ".docx", ".pptx", ".xlsx", ".pdf", ".hwp", ".hwpx" };

    internal static string Extension(string path) => Path.GetExtension(path).ToLowerInvariant();

    /// <summary>
    /// A request about the folder as a whole rather than about some of its files, such as "현재
    /// 폴더 문서를 검토" or "모든 문서".
    /// </summary>
    internal static bool IsWholeFolderRequest(string prompt) =>
        Regex.IsMatch(prompt, @"전체|모든|모두|전부|현재 폴더|이 폴더|폴더 안|폴더의|\b(all|every|whole|entire)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the path when the file gave text, with the markdown; otherwise null and a warning
    /// that says why. Text past the per-document limit is cut and the warning says so.
    /// </summary>
    internal static string? TryRead(string path, out string markdown, out string warning)
    {
        markdown = ""; warning = "";
        try
        {
            var text = Extension(path) switch
            {
                ".docx" or ".pptx" or ".xlsx" => Office(path),
                ".pdf" => Pdf(path),
                ".hwp" or ".hwpx" => Hwp(path),
                _ => Plain(path)
            };
            text = Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
            if (text.Length == 0) { warning = "본문이 비어 있습니다(스캔본일 수 있습니다)."; return null; }
            if (text.Length > MaxCharacters) { text = text[..MaxCharacters]; warning = "본문이 길어 앞부분만 읽었습니다."; }
            markdown = text;
            return path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Xml.XmlException or NotSupportedException or InvalidOperationException or System.Text.Json.JsonException or AIExplorer.Interop.PdfOpenException)
        {
            warning = error.Message;
            return null;
        }
    }

    private static string Plain(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string text;
        try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { text = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(949).GetString(bytes); }
        if (Extension(path) is ".html" or ".htm")
            text = System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<(script|style)\\b[\\s\\S]*?</\\1>", "", RegexOptions.IgnoreCase), "<[^>]+>", " "));
        return string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Select((line, i) => line.Trim().Length > 0 ? $"{Place}{i + 1}행\n{line}" : line));
    }

    private static string Pdf(string path)
    {
        using var pdf = new AIExplorer.Interop.PdfiumDocument(path);
        var text = new StringBuilder();
        for (var i = 0; i < pdf.PageCount; i++)
            if (pdf.Text(i) is { } page && page.Trim().Length > 0) text.Append($"{Place}{i + 1}페이지\n## {i + 1}페이지\n\n{page.Trim()}\n\n");
        return text.ToString();
    }

    private static string Hwp(string path) =>
        string.Concat(RhwpService.TextAsync(path, CancellationToken.None).GetAwaiter().GetResult().Segments.Select(s => $"{Place}{s.Label}\n## {s.Label}\n\n{s.Text.Trim()}\n\n"));

    private static string Office(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        if (zip.Entries.Sum(e => e.Length) > 96L * 1024 * 1024) throw new IOException("문서의 압축 해제 내용이 96MB를 초과합니다.");
        XElement Part(string name) => XDocument.Load((zip.GetEntry(name) ?? throw new InvalidDataException("문서 구성 요소가 없습니다: " + name)).Open()).Root!;
        static string Text(XElement element) => string.Concat(element.Descendants().Where(x => x.Name.LocalName == "t").Select(x => x.Value));
        static string Row(IEnumerable<string> cells) => "| " + string.Join(" | ", cells.Select(c => c.Replace("|", "\\|").ReplaceLineEndings(" "))) + " |";
        var text = new StringBuilder();
        switch (Extension(path))
        {
            case ".docx":
                // The preview numbers every paragraph of the part, those in tables too; a table row
                // takes the place of its first paragraph with text.
                var document = Part("word/document.xml");
                var places = document.Descendants().Where(x => x.Name.LocalName == "p").Select((p, i) => (p, i)).ToDictionary(x => x.p, x => $"{Place}본문 문단 {x.i + 1}\n");
                foreach (var block in document.Descendants().Where(x => x.Name.LocalName == "body").Elements())
                {
                    if (block.Name.LocalName == "tbl")
                        foreach (var row in block.Descendants().Where(x => x.Name.LocalName == "tr"))
                            text.Append(row.Descendants().FirstOrDefault(x => x.Name.LocalName == "p" && Text(x).Trim().Length > 0) is { } first ? places[first] : "").Append(Row(row.Elements().Where(x => x.Name.LocalName == "tc").Select(Text))).Append('\n');
                    else if (block.Name.LocalName == "p" && Text(block) is { Length: > 0 } paragraph)
                    {
                        // A heading style such as Heading2 or 제목 2 gives that many # marks.
                        var style = block.Descendants().FirstOrDefault(x => x.Name.LocalName == "pStyle")?.Attributes().FirstOrDefault(a => a.Name.LocalName == "val")?.Value ?? "";
                        var level = Regex.Match(style, @"^(?:Heading|heading|제목)\s*(\d)$");
                        text.Append(places[block]).Append(level.Success ? new string('#', int.Parse(level.Groups[1].Value)) + " " : "").Append(paragraph).Append("\n\n");
                    }
                }
                break;
            case ".pptx":
                foreach (var slide in zip.Entries.Select(e => Regex.Match(e.FullName, @"^ppt/slides/slide(\d+)\.xml$")).Where(m => m.Success).OrderBy(m => int.Parse(m.Groups[1].Value)))
                    text.Append($"{Place}슬라이드 {slide.Groups[1].Value}\n## 슬라이드 {slide.Groups[1].Value}\n\n").Append(string.Join("\n", Part(slide.Value).Descendants().Where(x => x.Name.LocalName == "p").Select(Text).Where(t => t.Length > 0))).Append("\n\n");
                break;
            case ".xlsx":
                var shared = zip.GetEntry("xl/sharedStrings.xml") is null ? [] : Part("xl/sharedStrings.xml").Elements().Where(x => x.Name.LocalName == "si").Select(Text).ToList();
                var targets = Part("xl/_rels/workbook.xml.rels").Elements().ToDictionary(x => (string?)x.Attribute("Id") ?? "", x => (string?)x.Attribute("Target") ?? "");
                foreach (var sheet in Part("xl/workbook.xml").Descendants().Where(x => x.Name.LocalName == "sheet"))
                {
                    var id = sheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && a.Name.NamespaceName.Length > 0)?.Value ?? "";
                    if (!targets.TryGetValue(id, out var target)) continue;
                    text.Append($"{Place}\n## {(string?)sheet.Attribute("name")}\n\n");
                    foreach (var row in Part(target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target).Descendants().Where(x => x.Name.LocalName == "row"))
                    {
                        // Cells are placed by their column letters, so an empty cell between two
                        // values keeps its place in the row.
                        var cells = new SortedDictionary<int, string>();
                        var place = "";
                        foreach (var cell in row.Elements().Where(x => x.Name.LocalName == "c"))
                        {
                            var value = cell.Elements().FirstOrDefault(x => x.Name.LocalName == "v")?.Value ?? Text(cell);
                            if ((string?)cell.Attribute("t") == "s" && int.TryParse(value, out var index) && index >= 0 && index < shared.Count) value = shared[index];
                            var column = Regex.Match((string?)cell.Attribute("r") ?? "", "^[A-Z]+").Value.Aggregate(0, (n, c) => n * 26 + c - 'A' + 1);
                            cells[column > 0 ? column : cells.Count + 1] = value;
                            // The preview labels each cell; the row takes the label of its first cell with text.
                            if (place.Length == 0 && value.Trim().Length > 0) place = $"{Place}{(string?)sheet.Attribute("name")}!{(string?)cell.Attribute("r")}\n";
                        }
                        if (cells.Values.Any(v => v.Trim().Length > 0))
                            text.Append(place).Append(Row(Enumerable.Range(1, cells.Keys.Max()).Select(c => cells.GetValueOrDefault(c, "")))).Append('\n');
                    }
                    text.Append('\n');
                }
                break;
        }
        return text.ToString();
    }
}
