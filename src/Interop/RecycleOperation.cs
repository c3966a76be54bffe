/*
 * Deletes files and folders through the Windows shell, owned by the given window: to the Recycle
 * Bin (warning when an item is too large for it) or permanently, after the app has asked the user
 * itself. The overrides let the self-tests see the call instead of deleting.
 */
using System.Runtime.InteropServices;

namespace AIExplorer.Interop;

public static class RecycleOperation
{
    private const uint FoDelete = 3;
    private const ushort AllowUndo = 0x40, NoConfirmation = 0x10, WantNukeWarning = 0x4000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref FileOperation operation);

    public static Action<IReadOnlyList<string>, nint>? DeleteOverride { get; set; }
    public static Action<IReadOnlyList<string>, nint>? PermanentDeleteOverride { get; set; }

    public static void Delete(IReadOnlyList<string> paths, nint owner, bool recycle)
    {
        if ((recycle ? DeleteOverride : PermanentDeleteOverride) is { } replaced) { replaced(paths, owner); return; }
        // The shell takes the list as one string of full paths, each ended by a null, with one
        // more null at the end.
        var operation = new FileOperation
        {
            Owner = owner, Function = FoDelete,
            From = string.Concat(paths.Select(p => Path.GetFullPath(p) + "\0")) + "\0",
            Flags = recycle ? (ushort)(AllowUndo | WantNukeWarning) : NoConfirmation
        };
        var result = SHFileOperationW(ref operation);
        if (operation.Aborted) throw new OperationCanceledException("삭제를 취소했습니다.");
        if (result != 0) throw new IOException($"삭제하지 못했습니다. (오류 0x{result:X})");
    }

    public static void DeletePermanently(IReadOnlyList<string> paths, nint owner) => Delete(paths, owner, false);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileOperation
    {
        public nint Owner;
        public uint Function;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool Aborted;
        public nint NameMappings;
        public string? ProgressTitle;
    }
}
