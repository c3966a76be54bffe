/*
 * Saves a small table with AiWorkbookExport and reopens it with ClosedXML to check that the header
 * and rows come back cell for cell.
 */
using AIExplorer.Services;
using ClosedXML.Excel;

namespace AIExplorer.Tests;

public class AiWorkbookTests
{
    [Fact]
    public void SavedWorkbookReopensWithTheSameCells()
    {
        var folder = Directory.CreateTempSubdirectory("ai-workbook-").FullName;
        string[] columns = ["항목", "근거 구분"];
        string[][] rows = [["승인 후 연결", "문서 확인"], ["새 세션 재시도", "합성 예시"]];

        var path = AiWorkbookExport.Save(folder, "AI 작업 - 검증/목록", columns, rows, default);

        // The slash in the title becomes a space, and .xlsx is appended.
        Assert.Equal(Path.Combine(folder, "AI 작업 - 검증 목록.xlsx"), path);
        using var book = new XLWorkbook(path);
        var cells = book.Worksheets.Single().RangeUsed()!.Rows().Select(row => row.Cells().Select(cell => cell.GetString()).ToArray()).ToArray();
        Assert.Equal([columns, .. rows], cells);
    }
}
