/*
 * Owns one profile and the services built over it; every window of the process shares it. The
 * constructor prepares the profile first (legacy merge and the snapshot before a new version),
 * then opens the store, which moves search data into search.db, reads the settings and marks the
 * profile with the running version. Metadata writes raise Store.MetadataChanged; a short while
 * later the profile is backed up in full and its categories are exported, and FlushBackup or
 * disposal does that at once.
 */
using System.Net.Http;
using System.Text.Json;
using AIExplorer.Core;

namespace AIExplorer.Services;

public sealed class AppServices : IDisposable, IAsyncDisposable
{
    readonly object backupGate = new();
    readonly Timer backupTimer;
    bool backupPending, disposed;

    public AppServices(string root, HttpClient? http = null)
    {
        DataRoot = Path.GetFullPath(root);
        Directory.CreateDirectory(DataRoot);
        ProfilePersistence.Prepare(DataRoot);
        Store = new Store(DataRoot);
        ProfilePersistence.MarkVersion(DataRoot);
        Settings = Store.Get("settings", new Settings());
        Files = new FileService(Store, () => Settings);
        Documents = new DocumentService(Store, () => Settings, DataRoot);
        Credentials = new CredentialService(DataRoot);
        backupTimer = new Timer(_ => { try { FlushBackup(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); } });
        Store.MetadataChanged += QueueBackup;
    }

    public static AppServices Create(string root) => new(root);

    public string DataRoot { get; }
    public Store Store { get; }
    public Settings Settings { get; private set; }
    public FileService Files { get; }
    public DocumentService Documents { get; }
    public CredentialService Credentials { get; }
    object? shell;
    /// <summary>
    /// The Windows Shell.Application object that the properties dialog asks for shell
    /// properties; it is an apartment object, created on first use on the UI thread.
    /// </summary>
    public object Shell => shell ??= Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true)!)!;
    /// <summary>The newest full backup written by FlushBackup.</summary>
    public string? LastBackup { get; private set; }
    public event Action<Settings>? SettingsChanged;

    public void SaveSettings(Settings settings)
    {
        Settings = settings;
        Store.Set("settings", settings);
        SettingsChanged?.Invoke(settings);
    }

    /// <summary>
    /// Takes settings that another window or process saved; listeners hear of it only when they
    /// differ from the ones in use.
    /// </summary>
    public void ReloadSettings()
    {
        var stored = Store.Get("settings", new Settings());
        if (JsonSerializer.Serialize(stored, Store.Json) == JsonSerializer.Serialize(Settings, Store.Json)) return;
        Settings = stored;
        SettingsChanged?.Invoke(stored);
    }

    void QueueBackup()
    {
        lock (backupGate)
        {
            if (disposed) return;
            backupPending = true;
            backupTimer.Change(TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Writes the pending backup now: a full automatic snapshot, which repeats nothing when the
    /// database is unchanged, and the category export.
    /// </summary>
    public void FlushBackup()
    {
        lock (backupGate)
        {
            if (!backupPending) return;
            backupPending = false;
            LastBackup = ProfilePersistence.Snapshot(DataRoot, "before-" + AppInfo.Version) ?? LastBackup;
            ProfilePersistence.SaveMetadata(Store);
        }
    }

    public void Dispose()
    {
        lock (backupGate)
        {
            if (disposed) return;
            disposed = true;
        }
        Store.MetadataChanged -= QueueBackup;
        backupTimer.Dispose();
        FlushBackup();
        Credentials.Dispose();
        Store.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
