/*
 * What the app keeps between runs: a tab's folders and histories (also saved as a workspace),
 * each folder's view choices, the user settings, search options and presets, and the folders
 * registered for the full-text index.
 */
namespace AIExplorer.Core;

public sealed class FolderSession
{
    public string Path { get; set; } = "home";
    public List<string> History { get; set; } = new();
    public int HistoryIndex { get; set; }
    public bool Split { get; set; }
    public string RightPath { get; set; } = "";
    public List<string> RightHistory { get; set; } = new();
    public int RightHistoryIndex { get; set; } = -1;
    public bool Pinned { get; set; }
}

public sealed class FolderViewOptions
{
    public string Sort { get; set; } = "Name";
    public bool Descending { get; set; }
    public bool LargeIcons { get; set; }
    public bool ShowOld { get; set; } = true;
    /// <summary>Column visibility keyed by header text.</summary>
    public Dictionary<string, bool> Columns { get; set; } = new();
    public Dictionary<string, double>? ColumnWidths211 { get; set; }
}

public sealed class Settings
{
    public string Theme { get; set; } = "mint";
    public bool ShowHidden { get; set; }
    public bool LatestFirst { get; set; }
    public bool PreviewVisible { get; set; } = true;
    /// <summary>"version" (numbers in the name), "date" (date in the name) or "mtime".</summary>
    public string VersionRule { get; set; } = "version";
    public string Model { get; set; } = "gpt-4.1-mini";
    public List<string> ExcludedPaths { get; set; } = new();
    public List<string> AiExcludedPaths { get; set; } = new();
    public string MoaPath { get; set; } = "";
    public string MoaWeb { get; set; } = "";
    /// <summary>"default", "edge" or "chrome".</summary>
    public string RhwpBrowser211 { get; set; } = "default";
    public string RhwpPath { get; set; } = "";
    /// <summary>"png" or "jpg".</summary>
    public string CaptureFormat { get; set; } = "png";
}

/// <summary>
/// Search conditions. The defaults mean no filter: the current folder and its subfolders, files
/// and folders, names and bodies, no _Archive.
/// </summary>
public sealed class SearchOptions
{
    /// <summary>The folder searched; "*" searches every prepared folder.</summary>
    public string Root { get; set; } = "";
    public bool Recursive { get; set; } = true;
    public bool IncludeArchives { get; set; }
    /// <summary>"all", "files" or "folders".</summary>
    public string EntryKind { get; set; } = "all";
    /// <summary>"all", "name" or "body".</summary>
    public string QueryTarget { get; set; } = "all";
    public string Extension { get; set; } = "";
    public string Tag { get; set; } = "";
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public long? MinBytes { get; set; }
    public long? MaxBytes { get; set; }
}

public sealed class SearchPreset
{
    public string Name { get; set; } = "";
    public string Query { get; set; } = "";
    public SearchOptions Options { get; set; } = new();
}

/// <summary>
/// A folder registered for the full-text index, with its extensions as one "; "-joined string.
/// </summary>
public sealed class IndexFolderDefinition
{
    public string Path { get; set; } = "";
    public string Extensions { get; set; } = "";
    public bool Recursive { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public IndexFolderDefinition Copy() => (IndexFolderDefinition)MemberwiseClone();
}
