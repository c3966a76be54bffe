/*
 * Per-path metadata kept in the meta table: tags, note, role (a non-empty role marks a protected
 * or approved file), favourite state with its group and order, and free extra values such as the
 * version.group and version.value overrides.
 */
namespace AIExplorer.Core;

public sealed class Metadata
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    public string Note { get; set; } = "";
    public string Role { get; set; } = "";
    public bool Favorite { get; set; }
    public string FavoriteGroup { get; set; } = "";
    public long FavoriteOrder { get; set; }
    public Dictionary<string, string> Extra { get; set; } = new();
}

/// <summary>
/// A file's version as read from its name: the stem left after the version and date are taken
/// out, the version numbers, and the date as yyyymmdd (0 when none).
/// </summary>
public sealed class VersionInfo
{
    public string Key { get; set; } = "";
    public string Stem { get; set; } = "";
    public int[] Numbers { get; set; } = [];
    public int Date { get; set; }
    public bool Explicit => Numbers.Length > 0 || Date > 0;
    public string Label => Numbers.Length > 0 ? "v" + string.Join(".", Numbers) : Date > 0 ? Date.ToString() : "판정 대기";
}

public sealed class TagDefinition
{
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public string Description { get; set; } = "";
}
