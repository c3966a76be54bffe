/*
 * Gives every location a pane can show one spelling, so comparisons and history entries agree:
 * the app's own places (home, recent, favorites, todo, computer) in lower case, tag locations as
 * they are, and folders as full paths without a trailing separator. A bare drive such as "D:"
 * means that drive's root, not the current folder on it.
 */
namespace AIExplorer.Views;

public static class ExplorerLocation
{
    private static readonly string[] Places = ["home", "recent", "favorites", "todo", "computer"];

    public static string Normalize(string location)
    {
        location = location.Trim();
        if (Places.FirstOrDefault(p => p.Equals(location, StringComparison.OrdinalIgnoreCase)) is { } place) return place;
        if (location.StartsWith("tag:", StringComparison.Ordinal)) return location;
        if (location.Length == 2 && location[1] == ':' && char.IsAsciiLetter(location[0])) location += "\\";
        return Path.IsPathRooted(location) ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(location)) : location;
    }
}
