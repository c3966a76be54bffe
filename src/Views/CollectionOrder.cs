/*
 * Orders items that are laid out in a grid filled column by column, so that a row-by-row panel
 * shows them in the same places.
 */
namespace AIExplorer.Views;

public static class CollectionOrder
{
    /// <summary>
    /// Returns, for each row-major position of a grid with the given column count, the index of
    /// the item a column-major fill puts there. Four items in two columns give 0, 2, 1, 3; five
    /// give 0, 3, 1, 4, 2, since the last column is shorter.
    /// </summary>
    public static int[] ColumnMajor(int count, int columns)
    {
        columns = Math.Max(1, columns);
        var rows = (count + columns - 1) / columns;
        return [.. Enumerable.Range(0, rows * columns).Select(p => p % columns * rows + p / columns).Where(i => i < count)];
    }
}
