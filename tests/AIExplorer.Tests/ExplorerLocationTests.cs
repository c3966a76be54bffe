/*
 * Checks that ExplorerLocation.Normalize trims and lowercases named views, keeps tag case,
 * resolves dot segments, drops a trailing slash and roots a bare drive.
 */
using AIExplorer.Views;

namespace AIExplorer.Tests;

public class ExplorerLocationTests
{
    [Theory]
    [InlineData(" Favorites ", "favorites")]
    [InlineData("HOME", "home")]
    [InlineData("tag:Work", "tag:Work")]
    [InlineData("/data/reports/../photos/", "/data/photos")]
    [InlineData("D:", "D:\\")]
    public void GivesEachLocationOneSpelling(string location, string expected)
        => Assert.Equal(expected, ExplorerLocation.Normalize(location));
}
