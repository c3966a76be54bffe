/*
 * Keeps one API key per Windows user as a DPAPI-encrypted file under a given root and tracks
 * whether that file is missing, empty, registered or unreadable. A FileSystemWatcher on the file
 * queues a debounced recheck, so edits by other processes update State. Changed is raised only
 * when the state really differs. Save and Remove set State and raise Changed themselves. On the
 * watcher path Changed runs on a thread-pool thread.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AIExplorer.Services;

public sealed class CredentialService : IDisposable
{
    private readonly string file;
    private readonly FileSystemWatcher watcher;
    /// <summary>
    /// Save and Read must use the same entropy; files protected with other entropy fail to decrypt
    /// and are reported as Unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AIExplorer.Windows.PerUser.v1");

    public event Action? Changed;
    public CredentialState State { get; private set; }
    public bool IsConfigured => State == CredentialState.Registered;

    public CredentialService(string root)
    {
        Directory.CreateDirectory(root);
        file = Path.Combine(root, "api-key.bin");
        // The state is computed before the watcher starts, so the first event only has a real
        // change to report.
        State = Check();
        watcher = new FileSystemWatcher(root, "api-key.bin")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        watcher.Created += (_, _) => QueueRefresh();
        watcher.Changed += (_, _) => QueueRefresh();
        watcher.Deleted += (_, _) => QueueRefresh();
        watcher.Renamed += (_, _) => QueueRefresh();
        watcher.EnableRaisingEvents = true;
    }

    private CredentialState Check()
    {
        if (!File.Exists(file)) return CredentialState.Missing;
        // Any exception from Read, including the size limit or a failed decryption, maps to
        // Unreadable, and text that is only whitespace maps to Empty.
        try { return !string.IsNullOrWhiteSpace(Read()) ? CredentialState.Registered : CredentialState.Empty; }
        catch { return CredentialState.Unreadable; }
    }

    public void Refresh()
    {
        var current = Check();
        if (current != State)
        {
            State = current;
            Changed?.Invoke();
        }
    }

    private CancellationTokenSource? refresh;
    /// <summary>
    /// Each event cancels the pending wait and starts a fresh 180 ms one, so a burst such as a temp
    /// write followed by a rename leads to a single Refresh. The finally clears the field only if
    /// no newer event has replaced it.
    /// </summary>
    private void QueueRefresh()
    {
        // The previous source may already have been disposed by its own task.
        try { refresh?.Cancel(); } catch (ObjectDisposedException) { }
        var cts = new CancellationTokenSource();
        refresh = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(180, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                Refresh();
            }
            catch (OperationCanceledException) { }
            finally
            {
                if (ReferenceEquals(refresh, cts)) refresh = null;
                cts.Dispose();
            }
        });
    }

    public string? Read()
    {
        if (!File.Exists(file)) return null;
        // The share flags let another process write or delete the file while it is being read.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Files larger than 16 KB are rejected before decryption.
        if (stream.Length > 16 * 1024) throw new CryptographicException("저장된 키 형식을 확인할 수 없습니다.");
        using var output = new MemoryStream();
        stream.CopyTo(output);
        byte[] bytes = ProtectedData.Unprotect(output.ToArray(), Entropy, DataProtectionScope.CurrentUser);
        // Only the byte buffer is cleared; the returned string still holds the key.
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public void Save(string key)
    {
        key = key.Trim();
        // After trimming, a key must start with "sk-" and be 20 to 1000 characters long.
        if (!key.StartsWith("sk-", StringComparison.Ordinal) || key.Length < 20 || key.Length > 1000)
            throw new ArgumentException("OpenAI API 키 형식을 확인해 주세요.");
        byte[] plain = Encoding.UTF8.GetBytes(key);
        try
        {
            byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // The key is written to a uniquely named temp file and then moved over the target, so
            // the key file is never left half written.
            string temp = file + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, protectedBytes);
            File.Move(temp, file, overwrite: true);
            // The watcher's later Refresh finds State already Registered and raises nothing more.
            State = CredentialState.Registered;
            Changed?.Invoke();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Remove()
    {
        if (File.Exists(file)) File.Delete(file);
        State = CredentialState.Missing;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        watcher.Dispose();
        // Stops a refresh that is still waiting out its delay.
        try { refresh?.Cancel(); } catch (ObjectDisposedException) { }
    }
}

public enum CredentialState { Missing, Empty, Registered, Unreadable }
