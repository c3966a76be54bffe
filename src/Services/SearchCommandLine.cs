/*
 * Turns a search box query into the full-text query that narrows the indexed documents before
 * DocumentService checks each one. Groups stay OR-ed and terms AND-ed as in
 * DocumentService.ParseQuery; every positive term becomes a quoted prefix phrase, so "보고서"
 * also finds "보고서를". Excluded terms are left to the later check.
 */
namespace AIExplorer.Services;

public static class SearchCommandLine
{
    public static string FtsQuery(string query)
    {
        var groups = DocumentService.ParseQuery(query)
            .Select(group => group.Where(term => !term.Negated && term.Text.Any(char.IsLetterOrDigit))
                .Select(term => "\"" + term.Text.Replace("\"", "\"\"") + "\" *").ToList())
            .Where(group => group.Count > 0)
            .Select(group => "(" + string.Join(" AND ", group) + ")")
            .ToList();
        // A query without a usable term matches no row, which leaves every document to the later
        // pass.
        return groups.Count == 0 ? "\"\"" : string.Join(" OR ", groups);
    }
}
