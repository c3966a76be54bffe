/*
 * Progress of a running job and the undo ledger of file operations. JobProgress is one mutable
 * object that a job updates and reports as it goes; Type is "index", "search", "copy" or "wait".
 * An Operation is stored as JSON in the operations table, one item per path with its state
 * ("done", "merged", "skipped").
 */
namespace AIExplorer.Core;

public sealed class JobProgress
{
    public string Type { get; set; } = "";
    public string Current { get; set; } = "";
    public int Done { get; set; }
    public int Total { get; set; }
    public int Ready { get; set; }
    public int Failed { get; set; }
    public int Unsupported { get; set; }
    public int OnlineOnly { get; set; }
    public bool Cancelled { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
}

public sealed class Operation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>"move", "rename", "copy", "archive", "create" or "extract".</summary>
    public string Type { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public bool Undone { get; set; }
    public List<OperationItem> Items { get; set; } = new();
}

public sealed class OperationItem
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string State { get; set; } = "done";
    /// <summary>Where a replaced target was kept, so undo can put it back.</summary>
    public string Backup { get; set; } = "";
    /// <summary>FileService.Signature of the target after the operation; undo leaves a changed target alone.</summary>
    public string Signature { get; set; } = "";
}
