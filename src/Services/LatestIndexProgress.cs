/*
 * Hands only the newest progress of the one active indexing job from workers to the UI, dropping
 * older values.
 */
using AIExplorer.Core;

namespace AIExplorer.Services;

// Workers write the latest value under one short-lived lock; the UI takes it.
// No queue, so a fast index never grows memory.
internal sealed class LatestIndexProgress
{
    private readonly object gate = new();
    private string scope = "";
    private JobProgress? latest;

    public void Start(string id) { lock (gate) { scope = id; latest = null; } }
    public void Stop(string id) { lock (gate) { if (scope == id) { scope = ""; latest = null; } } }
    /// <summary>
    /// Offers are ignored when no job is started or the id does not match, and the value's fields
    /// are stored in a new object.
    /// </summary>
    public void Offer(string id, JobProgress value) { lock (gate) if (!string.IsNullOrEmpty(scope) && id == scope) latest = new JobProgress
    { Type = value.Type, Done = value.Done, Total = value.Total, Current = value.Current,
      Ready = value.Ready, Failed = value.Failed, Unsupported = value.Unsupported, OnlineOnly = value.OnlineOnly,
      Cancelled = value.Cancelled, BytesDone = value.BytesDone, BytesTotal = value.BytesTotal }; }
    /// <summary>
    /// Reading clears the stored value, so later calls return null until another offer arrives.
    /// </summary>
    public JobProgress? Take(string id) { lock (gate) { if (scope != id) return null; var item = latest; latest = null; return item; } }
}
