/*
 * Shows the real Windows shell context menu for a set of paths inside a WPF window and runs the
 * picked command. Paths are first normalized and checked to share one parent folder, then turned
 * into shell item ID lists on a pool thread. ShowAsync binds to that parent, asks it for one menu
 * object covering every child, fills a native popup, tracks it at the given point and invokes the
 * chosen entry. While the popup is open, a hook on the owner window hands owner-draw and popup
 * messages to the menu object through MessageProxy. Every ID list, menu handle and COM object is
 * released in finally blocks, whatever the outcome.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace AIExplorer.Interop;

// Native shell context menu (no Shell.Application dependency)
public static class COMNativeShellContextMenu
{
    /// <summary>
    /// Ids handed to the shell start at 1, so a tracking result of 0 can mean that nothing was
    /// chosen. A command's offset from FirstId is what InvokeCommand later receives.
    /// </summary>
    private const uint FirstId = 1, LastId = 0x7fff;
    private const uint InvokeUnicode = 0x4000, InvokePoint = 0x20000000,
        InvokeShift = 0x10000000, InvokeControl = 0x40000000;

    [DllImport("shell32.dll", EntryPoint = "SHParseDisplayName", ExactSpelling = true,
        CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, nint context, out nint pidl, uint attrs, out uint result);

    [DllImport("shell32.dll", EntryPoint = "SHBindToParent", ExactSpelling = true)]
    private static extern int SHBindToParent(nint pidl, ref Guid id,
        [MarshalAs(UnmanagedType.Interface)] out IShellFolder parent, out nint child);

    [DllImport("shell32.dll", EntryPoint = "ILFindLastID", ExactSpelling = true)]
    private static extern nint ILFindLastID(nint pidl);
    [DllImport("ole32.dll", EntryPoint = "CoInitializeEx")]
    private static extern int CoInitializeEx(nint reserved, uint flags);
    [DllImport("ole32.dll", EntryPoint = "CoUninitialize")]
    private static extern void CoUninitialize();

    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu", SetLastError = true)]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx", SetLastError = true)]
    private static extern uint TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint owner, nint parameters);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint owner);
    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint owner);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostMessage(nint owner, uint message, nint wp, nint lp);

    [DllImport("user32.dll", EntryPoint = "GetKeyState")]
    private static extern short GetKeyState(int key);

    // Parse PIDLs on an MTA thread and validate them without owner UI or menu commands.
    public static async Task<int> ProbeSelectionAsync(string[] paths, CancellationToken token = default)
    {
        // The parsed ID lists belong to this method from here on and are freed in the finally
        // block, whether or not validation throws.
        var roots = await ParseAsync(Normalize(paths), token);
        try
        {
            foreach (var root in roots)
            {
                // If an ID list has no last item, or its last item has a zero size field, it names
                // no child item, and the whole probe fails.
                if (ILFindLastID(root) == 0 || Marshal.ReadInt16(ILFindLastID(root)) == 0)
                    throw new InvalidDataException("셸 항목을 찾지 못했습니다.");
            }
            // Duplicate input paths were merged by Normalize, so the count is of distinct items.
            return roots.Length;
        }
        finally
        {
            foreach (var root in roots) Marshal.FreeCoTaskMem(root);
        }
    }

    // Parse, query, and invoke selections that share one parent folder.
    public static async Task<bool> ShowAsync(
        nint owner,
        string[] paths,
        int x,
        int y,
        bool extended = false,
        CancellationToken token = default,
        bool probeOnly = false,
        Func<bool>? current = null)
    {
        // The owner must be hosted by WPF, because the menu-message hook attaches to its
        // HwndSource. The next checks require the caller to be that window's own dispatcher
        // thread, and that thread must be STA.
        var source = HwndSource.FromHwnd(owner) ?? throw new ArgumentException("메뉴 소유 창이 없습니다.");
        source.Dispatcher.VerifyAccess();
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("Windows 메뉴는 탐색기 창에서 열어야 합니다.");
        // Parsing runs on a pool thread and the await resumes on the dispatcher context, so the
        // window may have closed in the meantime.
        var roots = await ParseAsync(Normalize(paths), token);
        IShellFolder? parent = null;
        object? menuObject = null;
        var menu = nint.Zero;
        HwndSourceHook? hook = null;
        var hooked = false;
        try
        {
            var proxy = new MessageProxy();
            token.ThrowIfCancellationRequested();
            // Whatever changed during parsing ends the call quietly with false: a disposed source,
            // a destroyed window, or the current callback reporting the request stale. A null
            // callback never blocks the call.
            if (source.IsDisposed || !IsWindow(owner) || current?.Invoke() == false) return false;
            var folder = typeof(IShellFolder).GUID;
            // Only the first path binds the parent. Normalize guarantees that the others share it,
            // so every child ID is relative to this same folder.
            Check(SHBindToParent(roots[0], ref folder, out parent, out _));
            // These child pointers point into the full ID lists in roots, which is why roots are
            // freed only after the menu object is released.
            var children = roots.Select(ILFindLastID).ToArray();
            var menuId = typeof(COMNativeShellContextMenu.IContextMenu).GUID;
            // Query the shell's menu object; owner-drawn entries need IContextMenu2/3.
            Check(parent.GetUIObjectOf(owner, (uint)children.Length, children, ref menuId, 0, out menuObject));
            // The casts query the same shell object for the extended interfaces and yield null
            // when they are unsupported, which MessageProxy checks for.
            var context = (IContextMenu)menuObject;
            proxy.context2 = menuObject as IContextMenu2;
            proxy.context3 = menuObject as IContextMenu3;
            menu = CreatePopupMenu();
            if (menu == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The hook is attached before tracking starts, so messages sent during
            // TrackPopupMenuEx reach the menu object. The hooked flag makes removal happen exactly
            // once.
            hook = proxy.WindowProc;
            source.AddHook(hook);
            hooked = true;
            uint command, visibleCount;
            try
            {
                var result = context.QueryContextMenu(menu, 0, FirstId, LastId,
                    0x80 | (extended ? 0x100u : 0u));
                Check(result);
                // On success, the low 16 bits give how many ids the shell used from FirstId
                // onward. For example, a result of 12 allows ids 1 to 12 to be returned below.
                visibleCount = (uint)(result & 0xffff);
                // Probing stops before any UI appears. Returning here still runs both finally
                // blocks, so the hook is removed and the menu destroyed.
                if (probeOnly) return visibleCount > 0;
                token.ThrowIfCancellationRequested();
                if (current?.Invoke() == false) return false;
                SetForegroundWindow(owner);
                // The return value is read as the chosen id, with 0 meaning the menu was dismissed
                // or failed.
                command = TrackPopupMenuEx(menu, 0x100 | 0x02, x, y, owner, 0);
            }
            finally
            {
                // The hook comes off right after tracking and before the command runs. Clearing
                // hooked stops the outer finally from removing it a second time.
                if (hooked && !source.IsDisposed) source.RemoveHook(hook!);
                hooked = false;
            }
            PostMessage(owner, 0, 0, 0);
            if (command == 0) return false;
            // An id outside the reported range is refused rather than invoked. For example, with
            // visibleCount 12, id 13 gives offset 12 and is rejected.
            if (command is < FirstId or > LastId || command - FirstId >= visibleCount)
                throw new InvalidOperationException("Windows 메뉴 명령 번호가 범위를 벗어났습니다.");
            // The verb is passed as the numeric offset in both the ANSI and the wide field. For
            // example, command 5 becomes verb 4. The point flag makes the shell use the click
            // position.
            var invoke = new InvokeInfo
            {
                cbSize = (uint)Marshal.SizeOf<InvokeInfo>(),
                fMask = InvokeUnicode | InvokePoint,
                hwnd = owner,
                lpVerb = (nint)(command - FirstId),
                lpVerbW = (nint)(command - FirstId),
                nShow = 1,
                point = new POINT { X = x, Y = y }
            };
            // GetKeyState is negative while a key is held, so modifiers still held at invoke time
            // are reported as the Shift and Control flags.
            if (GetKeyState(0x10) < 0) invoke.fMask |= InvokeShift;
            if (GetKeyState(0x11) < 0) invoke.fMask |= InvokeControl;
            Check(context.InvokeCommand(ref invoke));
            return true;
        }
        finally
        {
            // Cleanup order matters: remove the hook, destroy the menu, release the menu object
            // and then the folder, and only then free the ID lists that the child IDs point into.
            if (hooked && hook is not null && !source.IsDisposed) source.RemoveHook(hook);
            if (menu != 0) DestroyMenu(menu);
            Release(menuObject);
            Release(parent);
            foreach (var root in roots) Marshal.FreeCoTaskMem(root);
        }
    }

    // Normalize and reject selections whose menu cannot be shown atomically.
    private static string[] Normalize(string[] paths)
    {
        // Every path must be non-blank and fully qualified, so a relative path never resolves
        // against the process directory.
        if (paths is null || paths.Length == 0) throw new ArgumentException("파일이나 폴더를 선택해 주세요.");
        var clean = paths.Select(p =>
        {
            if (string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p))
                throw new ArgumentException("실제 파일과 폴더에서 Windows 메뉴를 열 수 있습니다.");
            // GetFullPath collapses segments and the trailing separator is trimmed, so C:\A\ and
            // c:\a become one item after the case-insensitive Distinct.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var parents = clean.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A drive root has a null parent. One root on its own is allowed. C:\ together with D:\
        // gives a single null parent for two items and is refused. A root mixed with any other
        // path gives two parents.
        if (parents.Length != 1 || parents[0] is null && clean.Length > 1)
            throw new ArgumentException("서로 다른 폴더의 항목은 Windows 메뉴를 함께 열 수 없습니다.");
        return clean;
    }

    // Resolve shell PIDLs outside the dispatcher so network folders cannot freeze the UI.
    private static Task<nint[]> ParseAsync(string[] paths, CancellationToken token) => Task.Run(() =>
    {
        // The pool thread joins the multithreaded apartment. One specific failure code is
        // tolerated and parsing continues without uninitializing; any other failure throws.
        // CoUninitialize runs only after a successful initialize, which keeps the thread's count
        // balanced.
        var initialized = CoInitializeEx(0, 0);
        if (initialized < 0 && initialized != unchecked((int)0x80010106)) Check(initialized);
        // Slots that were never filled stay zero, so cleanup after a failure frees only the ID
        // lists that were actually parsed.
        var roots = new nint[paths.Length];
        try
        {
            for (var i = 0; i < paths.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                Check(SHParseDisplayName(paths[i], 0, out roots[i], 0, out _));
                if (roots[i] == 0) throw new InvalidDataException("셸 항목을 찾지 못했습니다.");
            }
            // On success, ownership of every ID list passes to the caller, which must free each
            // one with FreeCoTaskMem.
            return roots;
        }
        catch
        {
            foreach (var root in roots) if (root != 0) Marshal.FreeCoTaskMem(root);
            throw;
        }
        finally { if (initialized >= 0) CoUninitialize(); }
    }, token);

    /// <summary>
    /// Only negative HRESULTs throw. Success codes pass through, so QueryContextMenu's count in the
    /// low bits survives.
    /// </summary>
    private static void Check(int result)
    {
        if (result < 0) Marshal.ThrowExceptionForHR(result);
    }

    /// <summary>
    /// Only runtime-callable wrappers are released, dropping this code's reference immediately;
    /// null and plain objects are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.ReleaseComObject(value);
    }

    /// <summary>
    /// PreserveSig returns raw HRESULTs so that Check decides what counts as an error. The method
    /// order follows the native vtable.
    /// </summary>
    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref InvokeInfo info);
        [PreserveSig] int GetCommandString(nuint id, uint flags, nint reserved, nint text, uint length);
    }

    /// <summary>
    /// The base methods are redeclared first because ComImport maps vtable slots in declaration
    /// order; reordering them would call the wrong native method.
    /// </summary>
    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref InvokeInfo info);
        [PreserveSig] int GetCommandString(nuint id, uint flags, nint reserved, nint text, uint length);
        [PreserveSig] int HandleMenuMsg(uint message, nint wp, nint lp);
    }

    // Provide shell-extended menu items with owner-draw callbacks.
    private sealed class MessageProxy
    {
        public IContextMenu3? context3;
        public IContextMenu2? context2;
        /// <summary>
        /// Runs as a WPF hook while the popup is tracked. Only four message numbers are offered to
        /// the menu object, and the two answered with 1 are offered only when wParam is zero.
        /// Anything else returns 0 unhandled, so WPF processes it normally.
        /// </summary>
        internal nint WindowProc(nint hwnd, int message, nint wp, nint lp, ref bool handled)
        {
            if (message is not 0x2B and not 0x2C and not 0x117 and not 0x120
                || message is 0x2B or 0x2C && wp != 0) return 0;
            try
            {
                // IContextMenu3 is tried first because it supplies its own result, which is
                // returned to Windows once the message is marked handled.
                if (context3 is not null && context3.HandleMenuMsg2(
                    (uint)message, wp, lp, out var result) == 0)
                {
                    handled = true;
                    return result;
                }
                // IContextMenu2 is not offered the fourth message and has no way to return a
                // result, so a fixed reply is used: 1 for the two wParam-filtered messages and 0
                // otherwise.
                if (message != 0x120 && context2?.HandleMenuMsg(
                    (uint)message, wp, lp) == 0)
                {
                    handled = true;
                    return message is 0x2B or 0x2C ? 1 : 0;
                }
            }
            catch (COMException) { }
            return 0;
        }
    }

    [ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu3
    {
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref InvokeInfo info);
        [PreserveSig] int GetCommandString(nuint id, uint flags, nint reserved, nint text, uint length);
        [PreserveSig] int HandleMenuMsg(uint message, nint wp, nint lp);
        [PreserveSig] int HandleMenuMsg2(uint message, nint wp, nint lp, out nint result);
    }

    /// <summary>
    /// Only GetUIObjectOf is called. The other entries hold their vtable slots so that it lands at
    /// the right position.
    /// </summary>
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        [PreserveSig] int ParseDisplayName(nint owner, nint context,
            [MarshalAs(UnmanagedType.LPWStr)] string name, ref uint eaten, out nint pidl, ref uint attrs);
        [PreserveSig] int EnumObjects(nint owner, uint flags, out nint enumerator);
        [PreserveSig] int BindToObject(nint pidl, nint context, ref Guid id, [MarshalAs(UnmanagedType.Interface)] out object value);
        [PreserveSig] int BindToStorage(nint pidl, nint context, ref Guid id, [MarshalAs(UnmanagedType.Interface)] out object value);
        [PreserveSig] int CompareIDs(nint parameter, nint first, nint second);
        [PreserveSig] int CreateViewObject(nint owner, ref Guid id, [MarshalAs(UnmanagedType.Interface)] out object value);
        [PreserveSig] int GetAttributesOf(uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] nint[] items, ref uint attrs);
        [PreserveSig] int GetUIObjectOf(nint owner, uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] nint[] items, ref Guid id, nint reserved, [MarshalAs(UnmanagedType.Interface)] out object value);
        [PreserveSig] int GetDisplayNameOf(nint child, uint flags, nint strRet);
        [PreserveSig] int SetNameOf(nint owner, nint child, [MarshalAs(UnmanagedType.LPWStr)] string name, uint flags, out nint renamed);
    }

    /// <summary>
    /// Passed by ref to InvokeCommand, so the field order and types must match the native layout.
    /// cbSize comes from Marshal.SizeOf, so the shell reads the point and wide fields.
    /// </summary>
    private struct InvokeInfo
    {
        #pragma warning disable CS0649 // Unused fields stay zero in the native CMINVOKECOMMANDINFOEX layout.
        public uint cbSize, fMask;
        public nint hwnd, lpVerb, lpParameters, lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon, lpTitle, lpVerbW, lpParametersW, lpDirectoryW, lpTitleW;
        public POINT point;
        #pragma warning restore CS0649
    }

    private struct POINT
    {
        public int X, Y;
    }
}
