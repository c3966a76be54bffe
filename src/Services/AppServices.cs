/*
 * Owns one profile and the services built over it; every window of the process shares it. The
 * constructor prepares the profile first (legacy merge and the snapshot before a new version),
 * then opens the store, which moves search data into search.db, reads the settings and marks the
 * profile with the running version. Notes backs up the user's information after each change.
 */
using System.Net.Http;
using System.Text.Json;
using AIExplorer.Core;

namespace AIExplorer.Services;

public sealed class AppServices : IDisposable, IAsyncDisposable
{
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
        Ai = new AiService(Store, Credentials, () => Settings, http ?? new HttpClient());
        Notes = new MetadataBackup(Store);
    }

    public static AppServices Create(string root) => new(root);

    public string DataRoot { get; }
    public Store Store { get; }
    public Settings Settings { get; private set; }
    public FileService Files { get; }
    public DocumentService Documents { get; }
    public CredentialService Credentials { get; }
    public AiService Ai { get; }
    object? shell;
    /// <summary>
    /// The Windows Shell.Application object that the properties dialog asks for shell
    /// properties; it is an apartment object, created on first use on the UI thread.
    /// </summary>
    public object Shell => shell ??= Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true)!)!;
    public MetadataBackup Notes { get; }
    public string? LastBackup => Notes.LastBackup;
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

    public void FlushBackup() => Notes.Flush();

    bool disposed;
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Notes.Dispose();
        Ai.Dispose();
        Credentials.Dispose();
        Store.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
