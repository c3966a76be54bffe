/*
 * Stand-in for rhwp.exe, the outside HWP converter that RhwpService runs. It does for real what
 * can be done plainly: "export-text <file> --json" on an .hwpx file (a zip of XML) prints its
 * text as {"pages":[{"page":0,"text":"..."}],"truncated":false}, a new page starting at each
 * section and at each paragraph marked with a page break. Everything else (binary .hwp files and
 * "export-pdf") fails with a message that says so and exit code 2.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

Console.OutputEncoding = new UTF8Encoding(false);
try
{
    if (args.Length != 3 || args[0] != "export-text" || args[2] != "--json")
        return Fail(args.FirstOrDefault() == "export-pdf"
            ? "이 rhwp 대체 도구는 PDF로 변환하지 못합니다. HWPX 문서의 본문 텍스트만 추출할 수 있습니다."
            : "사용법: rhwp export-text <파일.hwpx> --json");
    if (!args[1].EndsWith(".hwpx", StringComparison.OrdinalIgnoreCase))
        return Fail("이 rhwp 대체 도구는 HWPX 문서만 읽을 수 있습니다. HWP 문서는 지원하지 않습니다: " + args[1]);
    Console.WriteLine(JsonSerializer.Serialize(new { pages = Pages(args[1]).Select((text, page) => new { page, text }), truncated = false }));
    return 0;
}
catch (Exception exception) when (exception is IOException or InvalidDataException or System.Xml.XmlException or UnauthorizedAccessException)
{
    return Fail("HWPX 문서를 읽지 못했습니다: " + exception.Message);
}

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 2;
}

// Sections are Contents/section0.xml, section1.xml, ... in number order.
static List<string> Pages(string path)
{
    using var archive = ZipFile.OpenRead(path);
    var sections = archive.Entries
        .Select(e => (Entry: e, Match: Regex.Match(e.FullName, @"^Contents/section(\d+)\.xml$", RegexOptions.IgnoreCase)))
        .Where(s => s.Match.Success).OrderBy(s => int.Parse(s.Match.Groups[1].Value)).ToList();
    if (sections.Count == 0) throw new InvalidDataException("본문 섹션이 없습니다.");
    var pages = new List<string>();
    foreach (var (entry, _) in sections)
    {
        XDocument document;
        using (var stream = entry.Open()) document = XDocument.Load(stream);
        var page = new StringBuilder();
        // A paragraph gives only its own runs' text; the paragraphs of a table inside it follow
        // it in document order.
        foreach (var paragraph in document.Descendants().Where(p => p.Name.LocalName == "p"))
        {
            if ((string?)paragraph.Attribute("pageBreak") == "1" && page.Length > 0) { pages.Add(page.ToString().TrimEnd()); page.Clear(); }
            page.AppendLine(string.Concat(paragraph.Elements().Where(e => e.Name.LocalName == "run")
                .SelectMany(r => r.Elements().Where(t => t.Name.LocalName == "t")).Select(t => t.Value)));
        }
        pages.Add(page.ToString().TrimEnd());
    }
    return pages;
}
