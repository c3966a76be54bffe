/*
 * Lists the apps Windows recommends for a file's type and opens the file once with one of them,
 * without changing the default. Both ask the shell's association handlers for the file's
 * extension on an STA thread; an app's id is the handler's name, usually the program's path.
 */
using System.Runtime.InteropServices;

namespace AIExplorer.Interop;

public static class AppAssociations
{
    private const int Recommended = 1;
    private static readonly Guid DataObjectHandler = new("b8c0bd9f-ed24-455c-83e6-d5390c4fe8c4");
    private static readonly Guid DataObjectId = new("0000010e-0000-0000-C000-000000000046");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHAssocEnumHandlers(string extension, int filter, out IEnumAssocHandlers handlers);

    public static Task<IReadOnlyList<AssociatedApp>> ListRecommendedAsync(string path)
        => ShellShortcut.OnStaAsync<IReadOnlyList<AssociatedApp>>(path, () =>
        {
            var apps = new List<AssociatedApp>();
            Handlers(path, handler =>
            {
                handler.GetName(out var id);
                handler.GetUIName(out var name);
                // An app without an icon location is still listed.
                if (handler.GetIconLocation(out var icon, out var index) < 0) (icon, index) = ("", 0);
                // The same program can be offered twice under one id; the first one is kept.
                if (!apps.Any(app => app.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    apps.Add(new AssociatedApp(id, name, icon ?? "", index));
                return false;
            });
            return apps;
        });

    public static Task OpenAsync(string path, string id, CancellationToken ct)
        => ShellShortcut.OnStaAsync(path, () =>
        {
            var found = false;
            Handlers(path, handler =>
            {
                handler.GetName(out var name);
                if (!name.Equals(id, StringComparison.OrdinalIgnoreCase)) return false;
                ct.ThrowIfCancellationRequested();
                Invoke(handler, path);
                return found = true;
            });
            return found ? true : throw new InvalidOperationException("선택한 연결 프로그램을 찾지 못했습니다.");
        });

    /// <summary>
    /// Visits each recommended handler until visit returns true, releasing every one.
    /// </summary>
    private static void Handlers(string path, Func<IAssocHandler, bool> visit)
    {
        ShellInterop.Check(SHAssocEnumHandlers(Path.GetExtension(path), Recommended, out var handlers));
        try
        {
            while (handlers.Next(1, out var handler, out var fetched) == 0 && fetched == 1)
            {
                try { if (visit(handler)) return; }
                finally { Marshal.ReleaseComObject(handler); }
            }
        }
        finally { Marshal.ReleaseComObject(handlers); }
    }

    // The handler opens a data object that names the file, as the shell's own open-with does.
    private static void Invoke(IAssocHandler handler, string path)
    {
        var id = typeof(ShellInterop.IShellItem).GUID;
        ShellInterop.Check(ShellInterop.SHCreateItemFromParsingName(path, 0, ref id, out var item));
        nint data = 0;
        try
        {
            var bind = DataObjectHandler;
            var dataId = DataObjectId;
            ShellInterop.Check(((ShellInterop.IShellItem)item).BindToHandler(0, ref bind, ref dataId, out data));
            ShellInterop.Check(handler.Invoke(data));
        }
        finally
        {
            if (data != 0) Marshal.Release(data);
            Marshal.ReleaseComObject(item);
        }
    }

    [ComImport, Guid("973810ae-9599-4b88-9e4d-6ee98c9552da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumAssocHandlers
    {
        [PreserveSig] int Next(uint count, [MarshalAs(UnmanagedType.Interface)] out IAssocHandler handler, out uint fetched);
    }

    [ComImport, Guid("F04061AC-1659-4a3f-A954-775AA57FC083"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAssocHandler
    {
        void GetName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        [PreserveSig] int GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] out string? path, out int index);
        [PreserveSig] int IsRecommended();
        void MakeDefault([MarshalAs(UnmanagedType.LPWStr)] string description);
        [PreserveSig] int Invoke(nint data);
    }
}
