/*
 * Tests how a folder request finds and reads documents. SourceText picks terms from a Korean
 * prompt and scores files by name and type, and AiDocumentReader turns a text file, a worksheet
 * and an unreadable file into text or a warning. AiDocumentSource then splits the read text into
 * labelled segments.
 */
using AIExplorer.Services;
using ClosedXML.Excel;

namespace AIExplorer.Tests;

public class AiFolderSourceTests
{
    [Fact]
    public void ReadsFolderDocumentsAndScoresThemAgainstTheRequest()
    {
        var folder = Directory.CreateTempSubdirectory("ai-folder-").FullName;
        var notes = Path.Combine(folder, "승인 절차.txt");
        File.WriteAllText(notes, "1. 팀장 승인\n\n2. 재무 검토");
        var budget = Path.Combine(folder, "예산.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("예산");
            sheet.Cell(1, 1).SetValue("항목");
            sheet.Cell(1, 3).SetValue("금액");
            sheet.Cell(2, 1).SetValue("서버");
            sheet.Cell(2, 3).SetValue(1200);
            book.SaveAs(budget);
        }
        var broken = Path.Combine(folder, "깨진.docx");
        File.WriteAllText(broken, "not a zip");

        const string prompt = "현재 폴더 문서의 승인 절차를 검토하고 엑셀로 저장해 주세요.";
        var terms = SourceText.CommandTerms(prompt).ToArray();
        // Only 승인 and 절차 remain as terms, yet the same prompt still counts as a whole-folder
        // request.
        Assert.Equal(["승인", "절차"], terms);
        Assert.True(AiDocumentReader.IsWholeFolderRequest(prompt));
        // For each term, Score is given the path, the file name, an empty string and a line made
        // from the type, the name and a suffix; the notes file's name holds both terms and the
        // budget file's name holds neither.
        int Score(string path) => terms.Sum(term => SourceText.Score(term, path, Path.GetFileName(path), "", SourceText.Type(path) + Path.GetFileName(path) + " 문서"));
        Assert.True(Score(notes) > 0);
        Assert.Equal(0, Score(budget));

        Assert.Equal(notes, AiDocumentReader.TryRead(notes, out var text, out _));
        // The blank line between the two items splits the text into two segments.
        Assert.Equal(["1. 팀장 승인", "2. 재무 검토"], new AiDocumentSource(text, notes).Document.Segments.Select(segment => segment.Text));
        Assert.Equal(budget, AiDocumentReader.TryRead(budget, out var table, out _));
        Assert.Contains("## 예산", table);
        // The worksheet comes back as markdown: a heading with the sheet name, and a table row
        // whose unset middle cell stays as an empty column.
        Assert.Contains("| 서버 |  | 1200 |", table);
        // A .docx that is not a zip yields null and a warning rather than an exception.
        Assert.Null(AiDocumentReader.TryRead(broken, out _, out var warning));
        Assert.NotEmpty(warning);
    }

    [Fact]
    public void FolderSegmentsCarryThePreviewLabelsOfATextFile()
    {
        var notes = Path.Combine(Directory.CreateTempSubdirectory("ai-folder-").FullName, "승인 절차.txt");
        File.WriteAllText(notes, "# 승인 절차\r\n\r\n\r\n\r\n팀장 승인 후 재무 검토");
        AiDocumentReader.TryRead(notes, out var markdown, out _);

        // As a folder request that is not about the whole folder sends it: its score line first.
        var document = new AiDocumentSource("[관련도 점수] 8\n" + markdown, notes).Document;

        // The preview labels the lines of a text file by their line in the file.
        Assert.Equal(["", "1행", "5행"], document.Segments.Select(segment => segment.Label));
    }
}
