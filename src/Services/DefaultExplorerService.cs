/*
 * Takes over the current user's Directory and Drive default shell verb so folders and drives open
 * in this program, and can give that role back. Enable checks the executable path and builds the
 * command. It saves the previous defaults as a JSON backup value, then writes the verb and points
 * each class's default at it. If a write fails, it runs Restore with the new backup. Disable loads
 * the backup and runs Restore, which resets only classes still pointing at the verb and deletes
 * the backup once nothing references it. The runtime class supplies a registry store with shell
 * notification, a per-user named mutex, and launch-argument parsing.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
namespace AIExplorer.Services;

/// <summary>
/// Per-user default-folder launcher.
/// Takes over `Directory` and `Drive` opening for the current user and can restore the previous default.
/// </summary>
public sealed class DefaultExplorerService(IAssociationStore store, Action? changed = null)
{
    /// <summary>
    /// Shell verb used for AIExplorer default-app invocation.
    /// </summary>
    public const string Verb = "AIExplorer.Open028";

    /// <summary>
    /// Registry key used to persist backup state for restoring Explorer defaults.
    /// </summary>
    public const string BackupPath = "Software\\AIExplorer\\DefaultExplorer028";

    /// <summary>
    /// Value name of the restore blob inside <see cref="BackupPath"/>.
    /// </summary>
    public const string BackupName = "Backup";

    /// <summary>
    /// Fixed order of the two handled classes; Load requires the backup to hold exactly one target
    /// for each.
    /// </summary>
    private static readonly string[] Classes = ["Directory", "Drive"];

    /// <summary>
    /// Static, so all instances in the process share one lock; it orders in-process calls only,
    /// while WithLock covers separate processes.
    /// </summary>
    private static readonly object gate = new();

    // Software\Classes shell registry path for a className ("Directory" or "Drive").
    public static string ShellPath(string name) => $"Software\\Classes\\{name}\\shell";

    /// <summary>
    /// Full key path of the AIExplorer verb under <paramref name="name"/>'s shell tree.
    /// </summary>
    public static string VerbPath(string name) => $"{ShellPath(name)}\\{Verb}";

    /// <summary>
    /// Case-insensitive match of a value's text against Verb; a null value or null text never
    /// matches.
    /// </summary>
    private static bool Named(AssociationValue? value) =>
        string.Equals(value?.AsText(), Verb, StringComparison.OrdinalIgnoreCase);

    // True when the AIExplorer verb under `name` runs exactly `command`.
    private bool CommandOwned(string name, string command) =>
        store.Get($"{VerbPath(name)}\\command", "") is { } value && value.Kind == RegistryValueKind.String && value.AsText() == command;

    // True when the default verb of `name` is the AIExplorer verb and its command matches.
    private bool Owned(string name, string command) =>
        store.Get(ShellPath(name), "") is { } value && value.Kind == RegistryValueKind.String && Named(value) && CommandOwned(name, command);

    // Reads and validates saved restore info (Directory and Drive only).
    private DefaultExplorerBackup? Load()
    {
        // A missing backup value yields null, which GetStatus reports as no backup and Disable
        // handles without restoring.
        if (store.Get(BackupPath, BackupName) is not { } value)
        {
            return null;
        }
        // Null text or a null deserialization result throws instead of returning null, so a
        // damaged backup is never treated as absent.
        var state = JsonSerializer.Deserialize<DefaultExplorerBackup>(value.AsText() ?? throw new InvalidDataException("기본 탐색기 복원 정보를 읽지 못했습니다."))
            ?? throw new InvalidDataException("복원 정보가 비어 있습니다.");
        // Accepts only version 1 with a non-blank command and one target per class; for example,
        // two Directory targets pass the Count check of 2 but give a Drive count of 0, so it
        // throws.
        if (state.Version != 1 || string.IsNullOrWhiteSpace(state.Command) || state.Targets.Count != 2 || Classes.Any(n => state.Targets.Count(t => t.ClassName == n) != 1))
        {
            throw new InvalidDataException("기본 탐색기 복원 정보 형식이 다릅니다.");
        }
        foreach (var target in state.Targets)
        {
            // Raw is called on every saved previous value here, so anything it throws stops the
            // load instead of surfacing midway through a restore.
            target.Previous?.Raw();
        }
        return state;
    }

    // True when any class's default verb still names ours (and, given a backup, its command matches).
    private bool Referenced(DefaultExplorerBackup? state) =>
        Classes.Any(n => Named(store.Get(ShellPath(n), "")) && (state is null || CommandOwned(n, state.Command)));

    /// <summary>Snapshot of whether Directory/Drive opening currently point at AIExplorer.</summary>
    public DefaultExplorerStatus GetStatus()
    {
        lock (gate)
        {
            var state = Load();
            // The ownership flags need a backup because ownership is judged against its saved
            // command; with no backup, Referenced counts any default that names the verb.
            return new(state is not null && Owned("Directory", state.Command), state is not null && Owned("Drive", state.Command), state is not null, Referenced(state));
        }
    }

    /// <summary>
    /// Snapshots existing registry values under Classes\Directory and Classes\Drive shells,
    /// then writes the custom verb: \"EXE path\" --open-folder \"%1\\.\".
    /// </summary>
    public void Enable(string executable)
    {
        lock (gate)
        {
            // Quotes and line breaks are rejected because the path is embedded in a quoted command
            // line.
            if (string.IsNullOrWhiteSpace(executable) || executable.IndexOfAny(['"', '\r', '\n']) >= 0 || !Path.IsPathFullyQualified(executable) || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("프로그램 실행 경로를 확인해 주세요.");
            }
            executable = Path.GetFullPath(executable);
            // For C:\Apps\AI.exe this gives "C:\Apps\AI.exe" --open-folder "%1\."; the appended \.
            // stops a drive root such as C:\ from ending in a backslash right before the closing
            // quote.
            var command = $"\"{executable}\" --open-folder \"%1\\.\"";
            var existing = Load();
            // A backup for a different command that is still referenced blocks enabling from
            // another executable path; it must be disabled first.
            if (existing is not null && existing.Command != command && Referenced(existing))
            {
                throw new InvalidOperationException("기존 연결을 해제한 후 현재 프로그램으로 다시 설정해 주세요.");
            }
            var backup = new DefaultExplorerBackup { Command = command };
            // Values taken before the backup write, checked again just before each class is
            // changed.
            Dictionary<string, AssociationValue?> defaultBefore = [], commandBefore = [];
            foreach (var name in Classes)
            {
                var current = store.Get(ShellPath(name), "");
                defaultBefore[name] = current;
                commandBefore[name] = store.Get($"{VerbPath(name)}\\command", "");
                var owned = existing is not null && Owned(name, existing.Command);
                // A default that already names the verb but is not owned through the saved backup
                // was set elsewhere, so it is left untouched.
                if (Named(current) && !owned)
                {
                    throw new InvalidOperationException("기존 폴더 열기 연결이 변경되어 현재 설정을 유지합니다.");
                }
                // An existing verb key is overwritten only when it still runs the backed-up
                // command.
                if (store.KeyExists(VerbPath(name)) && (existing is null || !CommandOwned(name, existing.Command)))
                {
                    throw new InvalidOperationException("같은 이름의 연결 정보가 이미 있어 덮어쓰지 않습니다.");
                }
                // When re-enabling, the earlier saved default is kept instead of recording this
                // verb as the previous value, so Disable still returns to the original handler.
                var previous = owned ? existing!.Targets.Single(t => t.ClassName == name).Previous : current;
                previous?.Raw();
                var oldTarget = owned ? existing!.Targets.Single(t => t.ClassName == name) : null;
                // HadClassKey and HadShellKey are also carried over when re-enabling; otherwise
                // they record whether the keys exist now, so Restore removes only keys that were
                // absent.
                backup.Targets.Add(new() { ClassName = name, Previous = previous, HadClassKey = oldTarget?.HadClassKey ?? store.KeyExists($"Software\\Classes\\{name}"), HadShellKey = oldTarget?.HadShellKey ?? store.KeyExists(ShellPath(name)) });
            }
            // The backup is written before any shell change, so a failure partway through still
            // leaves restore data.
            store.Set(BackupPath, BackupName, AssociationValue.Text(JsonSerializer.Serialize(backup)));
            try
            {
                foreach (var name in Classes)
                {
                    if (store.Get(ShellPath(name), "") != defaultBefore[name] || store.Get($"{VerbPath(name)}\\command", "") != commandBefore[name])
                    {
                        throw new InvalidOperationException("폴더 열기 설정이 다른 곳에서 변경되었습니다.");
                    }
                    var verb = VerbPath(name);
                    store.Set($"{verb}\\command", "", AssociationValue.Text(command));
                    store.Set(verb, "MUIVerb", AssociationValue.Text("AI탐색기로 열기"));
                    store.Set(verb, "Icon", AssociationValue.Text($"\"{executable}\",0"));
                    store.Set(verb, "MultiSelectModel", AssociationValue.Text("Single"));
                    // The default is switched last for each class, after the verb's command has
                    // been written.
                    store.Set(ShellPath(name), "", AssociationValue.Text(Verb));
                }
            }
            catch (Exception enableFault)
            {
                // Rolls back using the new backup; if that also fails, both errors are thrown
                // together and the backup value remains, because Restore deletes it only after
                // success.
                try { Restore(backup); }
                catch (Exception restoreFault) { throw new AggregateException("설정과 복원이 일부 실패했습니다. 복원 정보는 보관됩니다.", enableFault, restoreFault); }
                throw;
            }
            finally { changed?.Invoke(); }
        }
    }

    /// <summary>
    /// Reverts Directory and Drive shells to the values snapshot in
    /// <see cref="BackupPath"/> and removes the backup once nothing references the verb.
    /// Returns true when the verb is no longer referenced.
    /// </summary>
    public bool Disable()
    {
        lock (gate)
        {
            var state = Load();
            if (state is null)
            {
                // With no backup, nothing is restored; the result is true only when neither
                // class's default names the verb.
                return !Referenced(null);
            }
            try
            {
                return Restore(state);
            }
            finally
            {
                // Notify the shell even when restoring fails.
                changed?.Invoke();
            }
        }
    }

    // Restores previous defaults, removes the AIExplorer verb when still owned and deletes backup data once unreferenced.
    private bool Restore(DefaultExplorerBackup state)
    {
        var faults = new List<Exception>();
        foreach (var target in state.Targets)
        {
            try
            {
                // Only a default that still runs the saved command is reset; a null previous value
                // means no default existed, so the value is deleted.
                if (Owned(target.ClassName, state.Command))
                {
                    if (target.Previous is not null)
                    {
                        store.Set(ShellPath(target.ClassName), "", target.Previous);
                    }
                    else
                    {
                        store.DeleteValue(ShellPath(target.ClassName), "");
                    }
                }
                // The verb is removed only after the default no longer names it and while it still
                // runs the saved command.
                if (!Named(store.Get(ShellPath(target.ClassName), "")) && CommandOwned(target.ClassName, state.Command))
                {
                    store.TryRemoveOwnedVerb(VerbPath(target.ClassName), state.Command);
                }
                store.TryRemoveEmptyKey($"{VerbPath(target.ClassName)}\\command");
                store.TryRemoveEmptyKey(VerbPath(target.ClassName));
                // Shell and class keys are removed only when the backup recorded them as absent
                // before enabling, and the emptiness checks run innermost first.
                if (target.HadShellKey == false)
                {
                    store.TryRemoveEmptyKey(ShellPath(target.ClassName));
                }
                if (target.HadClassKey == false)
                {
                    store.TryRemoveEmptyKey($"Software\\Classes\\{target.ClassName}");
                }
            }
            catch (Exception ex)
            {
                // Failures are collected so that the other class is still attempted.
                faults.Add(ex);
            }
        }
        if (faults.Count > 0)
        {
            // Any fault leaves the backup value in place, so Disable can be retried.
            throw new AggregateException("복원이 일부 실패했습니다. 복원 정보는 보관됩니다.", faults);
        }
        // The backup is deleted only when neither class still references the verb with this
        // command.
        var removed = !Referenced(state);
        if (removed)
        {
            store.DeleteValue(BackupPath, BackupName);
        }
        return removed;
    }
}

/// <summary>
/// Per-user named mutex + explorer-shell notification after registry writes.
/// </summary>
public static class DefaultExplorerRuntime
{
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint first, nint second);

    // Creates the registry-backed service that notifies the shell after changes.
    public static DefaultExplorerService Create() =>
        new(new RegistryAssociationStore(), () => SHChangeNotify(0x08000000, 0, 0, 0));

    // Named mutex keyed by logon identity so concurrent changes are serialized.
    public static T WithLock<T>(Func<T> work)
    {
        // The name is keyed by the user's SID, falling back to the user name; the Local prefix
        // limits it to the current session.
        var owner = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        using var mutex = new Mutex(false, $@"Local\AIExplorer.DefaultExplorer028.{owner}");
        var taken = false;
        try
        {
            // An abandoned mutex still counts as acquired, so a crashed holder does not block
            // later callers; waiting longer than ten seconds throws.
            try { taken = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { taken = true; }
            if (!taken)
            {
                throw new IOException("다른 창에서 기본 탐색기 설정을 변경하고 있습니다.");
            }
            return work();
        }
        finally
        {
            // Released only when acquired, because releasing a mutex that is not owned throws.
            if (taken)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    // Validates "--open-folder <path>" invocation tokens from the registered verb.
    public static string InitialLocation(string[] args)
    {
        // No arguments, or any other first argument, means a normal launch and returns "home".
        if (args.Length == 0 || args[0] != "--open-folder")
        {
            return "home";
        }
        if (args.Length != 2)
        {
            throw new ArgumentException("열 폴더의 경로를 확인해 주세요.");
        }
        // Surrounding whitespace and quotes are trimmed and environment variables are expanded
        // before the path must be fully qualified.
        var value = Environment.ExpandEnvironmentVariables(args[1].Trim().Trim('"'));
        if (!Path.IsPathFullyQualified(value))
        {
            throw new ArgumentException("전체 폴더 경로를 확인해 주세요.");
        }
        // GetFullPath drops the trailing \. that the verb appends; for example, D:\Photos\.
        // becomes D:\Photos.
        return Path.GetFullPath(value);
    }
}
