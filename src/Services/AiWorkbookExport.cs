/*
 * Saves the table of an AI answer as an Excel workbook in the given folder: one sheet, the columns
 * as a bold header row, then the rows as text cells. An existing file is never overwritten; the
 * next free name is used.
 */
using ClosedXML.Excel;

namespace AIExplorer.Services;

internal static class AiWorkbookExport
{
    internal static string Save(string folder, string name, IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<string>> rows, CancellationToken token)
    {
        var stem = string.Join(" ", name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim().TrimEnd('.');
        var path = FileService.Unique(Path.Combine(folder, (stem.Length > 0 ? stem[..Math.Min(stem.Length, 120)] : "AI 작업") + ".xlsx"));
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("AI 결과");
        for (var c = 0; c < columns.Count; c++) sheet.Cell(1, c + 1).SetValue(columns[c]);
        sheet.Row(1).Style.Font.Bold = true;
        for (var r = 0; r < rows.Count; r++)
        {
            token.ThrowIfCancellationRequested();
            for (var c = 0; c < rows[r].Count; c++) sheet.Cell(r + 2, c + 1).SetValue(rows[r][c]);
        }
        workbook.SaveAs(path);
        return path;
    }
}
