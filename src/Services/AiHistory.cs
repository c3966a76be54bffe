/*
 * Holds one saved AI result with its prompt, a map of fingerprint strings and a scope text; each
 * new instance gets a fresh hex id.
 */
using AIExplorer.Core;

namespace AIExplorer.Services;

public sealed class AiHistory
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public AiResult Result { get; set; } = new();
    public string Prompt { get; set; } = "";
    public Dictionary<string, string> Fingerprints { get; set; } = new();
    public string Scope { get; set; } = "";
    /// <summary>
    /// Shows the result's creation time in local time as month-day and 24-hour time, followed by
    /// the title.
    /// </summary>
    public string Label => Result.CreatedUtc.ToLocalTime().ToString("MM-dd HH:mm") + " · " + Result.Title;
}
