/*
 * Extracted document text as the search index keeps it: segments labelled by page, sheet, cell
 * or line, with the fingerprint of the file they came from. Status is "ready", "failed",
 * "online-only", "unsupported" or "empty".
 */
namespace AIExplorer.Core;

public sealed class DocumentData
{
    public string Path { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public List<Segment> Segments { get; set; } = new();
    public string Status { get; set; } = "";
    public string Error { get; set; } = "";
    public long Characters => Segments.Sum(segment => (long)segment.Text.Length);
}

public sealed class Segment
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Text { get; set; } = "";
    public int? Page { get; set; }
    public string? Sheet { get; set; }
    public string? Cell { get; set; }
    public int? Line { get; set; }
}

/// <summary>
/// A place in a document that an AI point cites; opening it shows the file at that segment.
/// </summary>
public sealed class SourceReference
{
    public string Path { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>
/// An AI answer: kind "summary", "tasks", "custom" or "workbook", points that cite their sources,
/// suggested tags and, for a workbook request, the table to save.
/// </summary>
public sealed class AiResult
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public List<AiPoint> Points { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public AiWorkbook? Workbook { get; set; }
    public string Model { get; set; } = "";
    public bool Truncated { get; set; }
    public long AnalyzedCharacters { get; set; }
    public bool Stale { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class AiPoint
{
    public string Text { get; set; } = "";
    public string Quote { get; set; } = "";
    /// <summary>True when the quote was found in the cited segments.</summary>
    public bool EvidenceValid { get; set; }
    public List<SourceReference> References { get; set; } = new();
}

public sealed class AiWorkbook
{
    public List<string> Columns { get; set; } = new();
    public List<List<string>> Rows { get; set; } = new();
}
