/*
 * Checks CollectionOrder.ColumnMajor: with 5 items filled down 2 columns, the columns hold 0–2 and
 * 3–4, so read by rows they come out as 0, 3, 1, 4, 2.
 */
using AIExplorer.Views;

namespace AIExplorer.Tests;

public class CollectionOrderTests
{
    [Theory]
    [InlineData(4, 2, new[] { 0, 2, 1, 3 })]
    [InlineData(5, 2, new[] { 0, 3, 1, 4, 2 })]
    public void PlacesColumnMajorItemsInRowOrder(int count, int columns, int[] expected)
        => Assert.Equal(expected, CollectionOrder.ColumnMajor(count, columns));
}
