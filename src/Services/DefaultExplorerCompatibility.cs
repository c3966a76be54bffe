/*
 * Models the registry values that make the app the default folder handler, stores them in backups
 * and restores them. AssociationValue holds a value as its registry kind plus a JSON payload,
 * so any value can go into a JSON backup and be written back with the same kind.
 * IAssociationStore abstracts access to HKEY_CURRENT_USER. RegistryAssociationStore
 * implements it and removes a verb key only when its shape proves it holds the expected command.
 * The backup types record that command and each class's earlier state.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace AIExplorer.Services;

/// <summary>
/// For example, Text("x") stores Payload "x" as a JSON string with its quotes. System.Text.Json
/// writes byte arrays as base64 strings.
/// </summary>
public record AssociationValue(RegistryValueKind Kind, string Payload)
{
    public static AssociationValue Text(string value) =>
        new(RegistryValueKind.String, JsonSerializer.Serialize(value));
    public string? AsText() => Kind is RegistryValueKind.String or RegistryValueKind.ExpandString
        ? JsonSerializer.Deserialize<string>(Payload) : null;

    /// <summary>
    /// Returns a value of the CLR type that RegistryKey.SetValue expects for Kind, such as an int
    /// for DWord. Any other kind throws.
    /// </summary>
    public object Raw() => Kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString =>
            JsonSerializer.Deserialize<string>(Payload) ?? "",
        RegistryValueKind.DWord => JsonSerializer.Deserialize<int>(Payload),
        RegistryValueKind.QWord => JsonSerializer.Deserialize<long>(Payload),
        RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(Payload) ?? [],
        RegistryValueKind.Binary or RegistryValueKind.None =>
            JsonSerializer.Deserialize<byte[]>(Payload) ?? [],
        _ => throw new InvalidDataException("기존 값의 형식을 복원할 수 없습니다.")
    };
}

public interface IAssociationStore
{
    bool KeyExists(string path);
    AssociationValue? Get(string path, string name);
    void Set(string path, string name, AssociationValue value);
    void DeleteValue(string path, string name);
    bool TryRemoveOwnedVerb(string path, string expected);
    void TryRemoveEmptyKey(string path);
}

public sealed class RegistryAssociationStore : IAssociationStore
{
    /// <summary>
    /// The path must contain a backslash, because the parent is taken from the text before the last
    /// one. The key is deleted only if it exists and has no values and no subkeys.
    /// </summary>
    public void TryRemoveEmptyKey(string path)
    {
        using (var existing = Registry.CurrentUser.OpenSubKey(path))
            if (existing is null || existing.GetValueNames().Length > 0 ||
                existing.GetSubKeyNames().Length > 0) return;
        int split = path.LastIndexOf('\\');
        using var parent = Registry.CurrentUser.OpenSubKey(path[..split], true);
        // The catch covers a subkey that appears between the check and the delete.
        try { parent?.DeleteSubKey(path[(split + 1)..], false); }
        catch (InvalidOperationException) { }
    }
    public bool KeyExists(string path)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        return key is not null;
    }
    public AssociationValue? Get(string path, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        if (key is null || !key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
            return null;
        // DoNotExpandEnvironmentNames keeps %VAR% text in ExpandString values, so a restore writes
        // them back unexpanded. A null value is stored as an empty byte array.
        var value = new AssociationValue(key.GetValueKind(name), JsonSerializer.Serialize(
            key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) ?? Array.Empty<byte>()));
        // Calling Raw here makes an unsupported kind fail at capture time rather than during a
        // restore.
        _ = value.Raw();
        return value;
    }
    public void Set(string path, string name, AssociationValue value)
    {
        // CreateSubKey also creates any missing keys along the path.
        using var key = Registry.CurrentUser.CreateSubKey(path, true);
        key.SetValue(name, value.Raw(), value.Kind);
    }
    public void DeleteValue(string path, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path, true);
        // A missing key or value is ignored.
        key?.DeleteValue(name, false);
    }
    /// <summary>
    /// Returns true when the key is already gone or has just been deleted, and false when it exists
    /// but does not match the owned shape.
    /// </summary>
    public bool TryRemoveOwnedVerb(string path, string expected)
    {
        // Ownership is the expected command value plus the expected verb shape;
        // only the whole verb container can be removed.
        using (var key = Registry.CurrentUser.OpenSubKey(path))
        {
            if (key is null) return true;
            using var command = key.OpenSubKey("command");
            // The command's default value must exist, be a plain REG_SZ and equal expected
            // exactly, case included.
            if (command is null || !command.GetValueNames().Contains("") ||
                command.GetValueKind("") is not RegistryValueKind.String ||
                !string.Equals(command.GetValue("", null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames) as string, expected,
                    StringComparison.Ordinal))
                return false;
            // Exhaustively validate the shell-verb shape before removal. Any
            // unexpected direct key, property, extra command descendant, or command value
            // (including a delegate-execute binding) makes the whole subtree non-owned.
            if (key.GetSubKeyNames().Any(n => !n.Equals("command", StringComparison.OrdinalIgnoreCase)) ||
                command.GetSubKeyNames().Any() ||
                command.GetValueNames().Any(n => n.Length > 0) ||
                key.GetValueNames().Any(n => !new[] { "", "MUIVerb", "Icon", "MultiSelectModel" }
                    .Contains(n, StringComparer.OrdinalIgnoreCase)))
                return false;
        }
        int split = path.LastIndexOf('\\');
        using var parent = Registry.CurrentUser.OpenSubKey(path[..split], true);
        parent?.DeleteSubKeyTree(path[(split + 1)..], false);
        return true;
    }
}

/// <summary>
/// Null in HadClassKey or HadShellKey means the state was never recorded, which is also what a
/// backup without those properties deserializes to.
/// </summary>
public sealed class DefaultExplorerTarget
{
    public string ClassName { get; set; } = "";
    public AssociationValue? Previous { get; set; }
    public bool? HadClassKey { get; set; }
    public bool? HadShellKey { get; set; }
}

public sealed class DefaultExplorerBackup
{
    /// <summary>
    /// Version defaults to 1 for a newly created backup.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Command { get; set; } = "";
    public List<DefaultExplorerTarget> Targets { get; set; } = [];
}

public sealed record DefaultExplorerStatus(
    bool DirectoryOwned, bool DriveOwned, bool HasBackup, bool NeedsRestore
);
