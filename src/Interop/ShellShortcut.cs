/*
 * Reads and writes Windows shortcut (.lnk) files through the shell's link object on an STA
 * thread. ReadAsync returns what the file holds; ShortcutResolver lets the shell first find a
 * target that has moved (without prompting and without rewriting the file) and later checks that
 * the shortcut still leads to the same target. A target's kind comes from the attributes the link
 * carries, and its shell names from the link's item ID list.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace AIExplorer.Interop;

public enum ShortcutTargetKind { File, Directory }

public sealed record ShortcutTarget(string Path, string Arguments, string WorkingDirectory)
{
    public ShortcutTargetKind Kind { get; init; }
    public string ShellDisplayName { get; init; } = "";
    public string? Parsing { get; init; }
}

public static class ShellShortcut
{
    private const uint DesktopAbsoluteParsing = 0x80028000, DesktopAbsoluteEditing = 0x8004c000;
    // No dialog, at most three seconds of searching, and the .lnk file is left as it is.
    private const uint ResolveQuietly = 0x1 | 0x8 | 3000u << 16;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetNameFromIDList(nint list, uint kind, [MarshalAs(UnmanagedType.LPWStr)] out string name);

    public static Task<ShortcutTarget> ReadAsync(string path)
        => OnStaAsync(path, () => Read(path, false));

    /// <summary>
    /// Writes a shortcut to target with the given arguments and working directory.
    /// </summary>
    public static Task WriteFixtureAsync(string path, string target, string arguments, string workingDirectory)
        => OnStaAsync(path, () =>
        {
            var link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(target);
                link.SetArguments(arguments);
                link.SetWorkingDirectory(workingDirectory);
                ((IPersistFile)link).Save(path, true);
            }
            finally { Marshal.ReleaseComObject(link); }
            return true;
        });

    internal static async Task<T> OnStaAsync<T>(string path, Func<T> read)
    {
        T result = default!;
        // Resumes off the caller's thread, so a caller that waits for the result on the UI
        // thread (FileService.CreateShortcut) does not wait on itself.
        await ShellInterop.OpenOnStaAsync(path, _ => result = read()).ConfigureAwait(false);
        return result;
    }

    internal static ShortcutTarget Read(string path, bool resolve)
    {
        var link = (IShellLinkW)new ShellLink();
        nint list = 0;
        try
        {
            ((IPersistFile)link).Load(path, 0);
            if (resolve) link.Resolve(0, ResolveQuietly);
            var text = new StringBuilder(32768);
            link.GetPath(text, text.Capacity, out var found, 0);
            var target = text.ToString();
            text.Clear();
            link.GetArguments(text, text.Capacity);
            var arguments = text.ToString();
            text.Clear();
            link.GetWorkingDirectory(text, text.Capacity);
            var workingDirectory = text.ToString();
            link.GetIDList(out list);
            return new ShortcutTarget(target, arguments, workingDirectory)
            {
                Kind = (found.Attributes & 0x10) != 0 ? ShortcutTargetKind.Directory : ShortcutTargetKind.File,
                ShellDisplayName = Name(list, DesktopAbsoluteEditing) ?? target,
                Parsing = Name(list, DesktopAbsoluteParsing)
            };
        }
        finally
        {
            if (list != 0) Marshal.FreeCoTaskMem(list);
            Marshal.ReleaseComObject(link);
        }
    }

    private static string? Name(nint list, uint kind)
        => list != 0 && SHGetNameFromIDList(list, kind, out var name) >= 0 ? name : null;

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FindData
    {
        public uint Attributes, CreatedLow, CreatedHigh, AccessedLow, AccessedHigh, WrittenLow, WrittenHigh,
            SizeHigh, SizeLow, Reserved0, Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string FileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string AlternateName;
    }

    /// <summary>
    /// Declared in the native vtable order; methods this code does not call keep their slots.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int length, out FindData data, uint flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int length);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int length);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int length);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int length, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint owner, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}

public static class ShortcutResolver
{
    public static Task<ShortcutTarget> ResolveAsync(string path)
        => ShellShortcut.OnStaAsync(path, () => ShellShortcut.Read(path, true));

    /// <summary>
    /// Resolves the shortcut again and compares, so a link changed after ResolveAsync is not
    /// followed.
    /// </summary>
    public static bool Verify(string path, ShortcutTarget target)
        => File.Exists(path) && ShellShortcut.Read(path, true) == target;
}
