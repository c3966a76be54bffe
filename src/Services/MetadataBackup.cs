/*
 * The deferred backup of the user's own information: tags, notes, favourites and settings. Every
 * metadata write queues it, and a short while after the last one the profile is snapshotted in
 * full (an unchanged database repeats no backup) and its categories are exported. A window
 * flushes it when it is activated, and disposal flushes what is still pending.
 */
using AIExplorer.Core;

namespace AIExplorer.Services;

public sealed class MetadataBackup : IDisposable
{
    readonly object gate = new();
    readonly Store store;
    readonly Timer timer;
    bool pending, disposed;

    public MetadataBackup(Store store)
    {
        this.store = store;
        timer = new Timer(_ => { try { Flush(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); } });
        store.MetadataChanged += Queue;
    }

    /// <summary>The newest full backup written by Flush.</summary>
    public string? LastBackup { get; private set; }

    void Queue()
    {
        lock (gate)
        {
            if (disposed) return;
            pending = true;
            timer.Change(TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
        }
    }

    public void Flush()
    {
        lock (gate)
        {
            if (!pending) return;
            pending = false;
        }
        // Outside the lock: the snapshot and export take the store's lock, whose holders raise
        // MetadataChanged into Queue. Each of the two takes ProfileBackupRetention.Lock itself.
        LastBackup = ProfilePersistence.Snapshot(store.Root, "before-" + AppInfo.Version) ?? LastBackup;
        ProfilePersistence.SaveMetadata(store);
    }

    public Task FlushAsync() => Task.Run(Flush);

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        store.MetadataChanged -= Queue;
        timer.Dispose();
        Flush();
    }
}
