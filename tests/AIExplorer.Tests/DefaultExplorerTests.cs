/*
 * Tests DefaultExplorerService against MemoryStore, an in-memory IAssociationStore, so the folder
 * and drive open commands can be taken over and given back without touching the real registry.
 * Original sets the starting state, and Snapshot records it so each test can compare the state
 * after Enable, Disable or a failed write. DefaultExplorerRuntime.InitialLocation is checked for
 * how it reads --open-folder.
 */
using AIExplorer.Services;
using Microsoft.Win32;

namespace AIExplorer.Tests;

public class DefaultExplorerTests
{
    const string Program = "/opt/AIExplorer/AIExplorer.exe";
    static readonly string DirectoryShell = DefaultExplorerService.ShellPath("Directory");
    static readonly string DriveShell = DefaultExplorerService.ShellPath("Drive");

    // Directory opens with "none" before; Drive has its class key but no shell key.
    static MemoryStore Original()
    {
        var store = new MemoryStore();
        store.Set(DirectoryShell, "", AssociationValue.Text("none"));
        store.Keys.Add(@"Software\Classes\Drive");
        return store;
    }

    [Fact]
    public void RestoreGivesBackThePreviousFolderOpener()
    {
        var store = Original();
        var before = store.Snapshot();
        var service = new DefaultExplorerService(store);
        service.Enable(Program);
        Assert.Equal(new DefaultExplorerStatus(true, true, true, true), service.GetStatus());
        // The drive verb's command quotes the program and passes %1 with \. appended, also in
        // quotes.
        Assert.Equal($"\"{Program}\" --open-folder \"%1\\.\"",
            store.Get(DefaultExplorerService.VerbPath("Drive") + @"\command", "")!.AsText());

        // --restore-default-explorer runs Disable.
        Assert.True(service.Disable());
        // Disable returns true, and the class keys and values match the snapshot taken before
        // Enable.
        Assert.Equal(before, store.Snapshot());
        Assert.Equal(new DefaultExplorerStatus(false, false, false, false), service.GetStatus());
    }

    [Fact]
    public void FailedWriteRollsBackWhatWasChanged()
    {
        var store = Original();
        var before = store.Snapshot();
        // The write of the Drive shell key's default value fails, so every change made before it
        // must be rolled back.
        store.Failing = (DriveShell, "");
        Assert.Throws<IOException>(() => new DefaultExplorerService(store).Enable(Program));
        Assert.Equal(before, store.Snapshot());
    }

    [Fact]
    public void AnotherProgramMustNotTakeOverAnActiveOpener()
    {
        var store = Original();
        var service = new DefaultExplorerService(store);
        service.Enable(Program);
        // A second Enable from another program path throws, and the first program still owns the
        // folder opener.
        Assert.Throws<InvalidOperationException>(() => service.Enable("/opt/Other/AIExplorer.exe"));
        Assert.True(service.GetStatus().DirectoryOwned);
    }

    [Fact]
    public void OpenFolderArgumentGivesTheStartLocation()
    {
        Assert.Equal("home", DefaultExplorerRuntime.InitialLocation([]));
        // The quoted path with a trailing /. is unquoted and trimmed back to /data/사진; a relative
        // path or a missing value throws ArgumentException.
        Assert.Equal("/data/사진", DefaultExplorerRuntime.InitialLocation(["--open-folder", "\"/data/사진/.\""]));
        Assert.Throws<ArgumentException>(() => DefaultExplorerRuntime.InitialLocation(["--open-folder", "data"]));
        Assert.Throws<ArgumentException>(() => DefaultExplorerRuntime.InitialLocation(["--open-folder"]));
    }

    /// <summary>Registry keys and values in memory, with one value whose write can be made to fail.</summary>
    sealed class MemoryStore : IAssociationStore
    {
        /// <summary>
        /// Keys compare without regard to case; values are stored under the lower-cased path and
        /// the exact name.
        /// </summary>
        public readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<(string, string), AssociationValue> values = [];
        /// <summary>
        /// When set, Set throws IOException for this one path and name only.
        /// </summary>
        public (string Path, string Name)? Failing;

        // The service's own backup key may stay behind empty; the class keys and all values may not.
        public string Snapshot() => string.Join("|", Keys.Where(k => k.StartsWith(@"Software\Classes")).Order()) + "#" +
            string.Join("|", values.OrderBy(v => v.Key).Select(v => $"{v.Key}={v.Value}"));
        public bool KeyExists(string path) => Keys.Contains(path);
        /// <summary>
        /// Get lower-cases the path the same way Set does, so a lookup matches whatever case the
        /// path was written in.
        /// </summary>
        public AssociationValue? Get(string path, string name) => values.GetValueOrDefault((path.ToLowerInvariant(), name));
        public void Set(string path, string name, AssociationValue value)
        {
            if (Failing == (path, name)) throw new IOException("쓰기 실패");
            // Every ancestor of path is added as a key, cutting at each backslash until nothing is
            // left.
            for (var key = path; key.Length > 0; key = key.Contains('\\') ? key[..key.LastIndexOf('\\')] : "") Keys.Add(key);
            values[(path.ToLowerInvariant(), name)] = value;
        }
        public void DeleteValue(string path, string name) => values.Remove((path.ToLowerInvariant(), name));
        /// <summary>
        /// Removes the verb key and everything under it only when its command's default value is
        /// exactly expected; otherwise it returns false and changes nothing.
        /// </summary>
        public bool TryRemoveOwnedVerb(string path, string expected)
        {
            if (Get(path + @"\command", "")?.AsText() != expected) return false;
            Keys.RemoveWhere(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) || k.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase));
            foreach (var key in values.Keys.Where(k => k.Item1 == path.ToLowerInvariant() || k.Item1.StartsWith(path.ToLowerInvariant() + @"\")).ToList()) values.Remove(key);
            return true;
        }
        public void TryRemoveEmptyKey(string path)
        {
            // A key is removed only when it has no values of its own and no subkeys.
            if (!values.Keys.Any(k => k.Item1 == path.ToLowerInvariant()) && !Keys.Any(k => k.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase)))
                Keys.Remove(path);
        }
    }
}
