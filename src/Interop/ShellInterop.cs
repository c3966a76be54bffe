/*
 * The Windows shell calls that windows and services share: small icons and thumbnails, a file's
 * identity and final path, whether a cloud file is only online, opening files through the shell
 * (on an STA thread of their own, or owned by a window so that the launched process can be
 * brought forward), Windows Explorer, the open-with dialog and property sheets, caption colours
 * taken from the current palette, and copying an image to the clipboard. Identity and FinalPath
 * fall back to the full path where no handle can be read, as on other systems where the services
 * also run.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32.SafeHandles;

namespace AIExplorer.Interop;

public static class ShellInterop
{
    private const uint NoCloseProcess = 0x40, NoAsync = 0x100;
    private const uint AttributeFolder = 0x20000000, AttributeFileSystem = 0x40000000, AttributeStream = 0x00400000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref FileInfoData info, uint size, uint flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteExW(ref ExecuteInfo info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(nint owner, ref OpenAsInfo info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHObjectProperties(nint owner, uint type, string name, string? page);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern int SHCreateItemFromParsingName(string path, nint context, ref Guid id,
        [MarshalAs(UnmanagedType.Interface)] out object item);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security,
        uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out FileIdInfo info, uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, char[] buffer, uint length, uint flags);

    /// <summary>
    /// Files of one type share an icon, so they are cached by extension; folders, programs,
    /// shortcuts and icon files are cached by path because each may carry its own. The cache sits
    /// in its own class so that the members which need no WPF type load without it.
    /// </summary>
    private static class Icons
    {
        public static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    }

    public static ImageSource? Icon(string path, bool directory = false)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var own = directory || extension is "" or ".exe" or ".lnk" or ".ico" or ".url";
        return Icons.Cache.GetOrAdd(own ? path : extension, _ =>
        {
            // A path that is not on disk, such as "folder", is looked up by its attributes alone.
            var real = own && (directory ? Directory.Exists(path) : File.Exists(path));
            var info = new FileInfoData();
            if (SHGetFileInfo(path, directory ? 0x10u : 0x80u, ref info, (uint)Marshal.SizeOf<FileInfoData>(),
                0x101 | (real ? 0u : 0x10u)) == 0 || info.Icon == 0) return null;
            try
            {
                var image = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            finally { DestroyIcon(info.Icon); }
        });
    }

    public static ImageSource Thumbnail(string path, int size)
    {
        var id = typeof(IShellItemImageFactory).GUID;
        Check(SHCreateItemFromParsingName(path, 0, ref id, out var item));
        nint bitmap = 0;
        try
        {
            Check(((IShellItemImageFactory)item).GetImage(new Size32 { Width = size, Height = size }, 0, out bitmap));
            // WPF reads the bitmap as opaque; its pixels keep the shell's premultiplied alpha,
            // which is restored unless every alpha byte is zero.
            BitmapSource converted = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            if (converted.Format.BitsPerPixel != 32) converted = new FormatConvertedBitmap(converted, PixelFormats.Bgr32, null, 0);
            var stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            var alpha = pixels.Where((_, i) => i % 4 == 3).Any(b => b != 0);
            var image = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96,
                alpha ? PixelFormats.Pbgra32 : PixelFormats.Bgr32, null, pixels, stride);
            image.Freeze();
            return image;
        }
        finally
        {
            if (bitmap != 0) DeleteObject(bitmap);
            Marshal.ReleaseComObject(item);
        }
    }

    /// <summary>
    /// The volume and file id stay the same across renames and moves within a volume. Where they
    /// cannot be read, the id is the upper-cased full path, as the store uses for missing files.
    /// </summary>
    public static string Identity(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            using var handle = OpenHandle(path);
            if (!handle.IsInvalid && GetFileInformationByHandleEx(handle, 18, out var id, (uint)Marshal.SizeOf<FileIdInfo>()))
                return $"id:{id.Volume:X16}:{id.High:X16}{id.Low:X16}";
        }
        return "path:" + Path.GetFullPath(path).ToUpperInvariant();
    }

    /// <summary>
    /// Resolves links, junctions and substituted drives to the path the file really has.
    /// </summary>
    public static string FinalPath(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            using var handle = OpenHandle(path);
            var buffer = new char[32768];
            var length = handle.IsInvalid ? 0 : GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
            if (length is > 0 and < 32768)
            {
                var final = new string(buffer, 0, (int)length);
                return final.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\" + final[7..]
                    : final.StartsWith(@"\\?\", StringComparison.Ordinal) ? final[4..] : final;
            }
        }
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Cloud placeholders whose data is fetched on open or on access, and offline files, are
    /// online-only.
    /// </summary>
    public static string Availability(string path)
        => ((int)File.GetAttributes(path) & (0x40000 | 0x400000 | 0x1000)) != 0 ? "online-only" : "local";

    /// <summary>
    /// Runs the action on a new STA thread, as shell calls need, and hands it the window in front
    /// when it starts, to own any prompt the shell shows. The path only names the thread.
    /// </summary>
    public static Task OpenOnStaAsync(string path, Action<nint> action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { action(GetForegroundWindow()); done.SetResult(); }
            catch (Exception exception) { done.SetException(exception); }
        }) { IsBackground = true, Name = "shell " + path };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    public static Task OpenAsync(string path) => OpenOnStaAsync(path, owner => Execute(owner, path, NoAsync));

    /// <summary>
    /// Opens the file with the owner's window handle and keeps the launched process's handle, so
    /// that its window can be brought forward; a shell hand-off without a process gives none.
    /// </summary>
    internal static async Task<AssociatedLaunch> OpenOwnedAsync(string path, nint owner)
    {
        nint process = 0;
        await OpenOnStaAsync(path, _ => process = Execute(owner, path, NoAsync | NoCloseProcess));
        return new AssociatedLaunch(process);
    }

    /// <summary>
    /// A target that was not verified beforehand is checked to exist first.
    /// </summary>
    public static void OpenPath(string path, bool check)
    {
        if (check && !File.Exists(path)) throw new FileNotFoundException("바로 가기 대상 파일을 찾을 수 없습니다.", path);
        Execute(0, path, 0);
    }

    /// <summary>
    /// Starts explorer.exe itself, so the folder opens there even when this program is the default
    /// folder opener. A file is shown selected in its folder.
    /// </summary>
    public static void OpenWindowsExplorer(string path)
        => Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            (File.Exists(path) ? "/select,\"" : "\"") + Path.TrimEndingDirectorySeparator(path) + "\"")?.Dispose();

    public static void OpenWith(string path)
    {
        var info = new OpenAsInfo { File = path, Flags = 0x7 };
        var result = SHOpenWithDialog(0, ref info);
        // Closing the dialog without a choice is not an error.
        if (result < 0 && result != unchecked((int)0x800704C7)) Marshal.ThrowExceptionForHR(result);
    }

    public static void Properties(string path, Window owner)
    {
        if (!SHObjectProperties(new WindowInteropHelper(owner).Handle, 0x2, path, null))
            throw new IOException("속성 창을 열지 못했습니다: " + path);
    }

    /// <summary>
    /// Paints the caption, its text and the border in the current palette's colours; Windows
    /// versions without caption colours ignore them.
    /// </summary>
    public static void ApplyWindowTheme(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        foreach (var (attribute, key) in new[] { (34, "ExplorerBorder"), (35, "ExplorerBackground"), (36, "ExplorerText") })
        {
            if (window.TryFindResource(key) is not SolidColorBrush brush) continue;
            var color = brush.Color.R | brush.Color.G << 8 | brush.Color.B << 16;
            DwmSetWindowAttribute(handle, attribute, ref color, sizeof(int));
        }
    }

    public static Task SetClipboardImageAsync(BitmapSource image) => RetryClipboardAsync(() => Clipboard.SetImage(image));

    /// <summary>
    /// Another program may hold the clipboard for a moment, so a busy clipboard is retried for
    /// about half a second.
    /// </summary>
    internal static async Task RetryClipboardAsync(Action write)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { write(); return; }
            catch (COMException busy) when (busy.HResult == unchecked((int)0x800401D0) && attempt < 10)
            {
                await Task.Delay(50);
            }
        }
    }

    /// <summary>
    /// Only a file-system folder that is not also a file, as a zip is, opens in a pane.
    /// </summary>
    public static bool CanNavigateObject(string displayName, string parsing)
    {
        if (!Path.IsPathRooted(displayName)) return false;
        var id = typeof(IShellItem).GUID;
        if (SHCreateItemFromParsingName(parsing.Length > 0 ? parsing : displayName, 0, ref id, out var item) < 0) return false;
        try
        {
            const uint mask = AttributeFolder | AttributeFileSystem | AttributeStream;
            return ((IShellItem)item).GetAttributes(mask, out var attributes) >= 0
                && (attributes & mask) == (AttributeFolder | AttributeFileSystem);
        }
        finally { Marshal.ReleaseComObject(item); }
    }

    /// <summary>
    /// Opens the file with its default verb and returns the process handle when one was asked for
    /// and the shell started a process.
    /// </summary>
    private static nint Execute(nint owner, string path, uint mask)
    {
        var info = new ExecuteInfo { Size = Marshal.SizeOf<ExecuteInfo>(), Mask = mask, Owner = owner, File = path, Show = 1 };
        if (!ShellExecuteExW(ref info)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return info.Process;
    }

    // Access 0 reads only metadata; the backup flag lets folders open too.
    private static SafeFileHandle OpenHandle(string path) => CreateFileW(path, 0, 7, 0, 3, 0x02000000, 0);

    internal static void Check(int result)
    {
        if (result < 0) Marshal.ThrowExceptionForHR(result);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoData
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ExecuteInfo
    {
        public int Size;
        public uint Mask;
        public nint Owner;
        public string? Verb, File, Parameters, Directory;
        public int Show;
        public nint Instance, IdList;
        public string? Class;
        public nint ClassKey;
        public uint HotKey;
        public nint IconOrMonitor, Process;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        public string File;
        public string? Class;
        public int Flags;
    }

    private struct FileIdInfo
    {
        public ulong Volume, Low, High;
    }

    private struct Size32
    {
        public int Width, Height;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(Size32 size, int flags, out nint bitmap);
    }

    /// <summary>
    /// The methods follow the native vtable order; BindToHandler and GetDisplayName are also used
    /// by the shortcut and app-association readers.
    /// </summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        [PreserveSig] int BindToHandler(nint context, ref Guid handler, ref Guid id, out nint result);
        [PreserveSig] int GetParent(out nint parent);
        [PreserveSig] int GetDisplayName(uint kind, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        [PreserveSig] int GetAttributes(uint mask, out uint attributes);
        [PreserveSig] int Compare(nint other, uint hint, out int order);
    }
}
