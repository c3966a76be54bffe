/*
 * Hands a set of files and folders to the Windows share sheet of the owner window. ShowAsync
 * resolves each path to a storage item, stores the items and a title in fields and opens the share
 * UI; the DataRequested handler later reads those fields to fill the package. A generation counter
 * lets only the newest call publish its items. Closing the owner window disposes the instance,
 * cancelling pending resolution and unhooking the handler. ShowAsync must run on the owner's
 * dispatcher thread.
 */
#pragma warning disable CA1416
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Windows.ApplicationModel.DataTransfer;
using System.Windows.Threading;
using Windows.Storage;
using WindowsStorageFile = Windows.Storage.StorageFile;
using FileAttributes = System.IO.FileAttributes;

namespace AIExplorer.Services;

/// <summary>Shares file and folder paths through the operating system's native handoff without writing a temporary file.</summary>
public sealed class WindowsShare : IDisposable
{
    private readonly Window _owner;
    private readonly CancellationTokenSource _closing = new();
    private DataTransferManager? _manager;
    /// <summary>
    /// Raised by each ShowAsync and by Dispose; a call whose number is no longer current returns
    /// without showing anything.
    /// </summary>
    private int _generation;
    private bool _disposed;
    /// <summary>
    /// These two fields are written by ShowAsync and read when Windows raises DataRequested.
    /// </summary>
    private IStorageItem[] _items = [];
    private string _title = "AI탐색기 파일 공유";
    /// <summary>Binds sharing to the owner window and releases it when that window closes.</summary>
    public WindowsShare(Window owner)
    {
        _owner = owner;
        owner.Closed += OnClosed;
    }

    public async Task ShowAsync(IEnumerable<string> paths, CancellationToken token = default)
    {
        // Throws off the UI thread, which keeps every field write on a single thread.
        _owner.Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!DataTransferManager.IsSupported()) throw new NotSupportedException("이 Windows 환경에서는 공유 창을 사용할 수 없습니다.");
        // If call A takes 1 and call B takes 2 while A is still awaiting, A later sees 2 and
        // returns quietly.
        int version = ++_generation;
        var names = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (names.Length == 0) throw new IOException("공유할 파일이나 폴더를 선택해 주세요.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _closing.Token);
        var ready = new List<IStorageItem>();
        foreach (string path in names)
        {
            linked.Token.ThrowIfCancellationRequested();
            // A missing path throws here and aborts the whole call, so no partial set is shared.
            var attrs = await Task.Run(() => File.GetAttributes(path), linked.Token);
            ready.Add((attrs & FileAttributes.Directory) != 0
                ? await StorageFolder.GetFolderFromPathAsync(path).AsTask(linked.Token)
                : await WindowsStorageFile.GetFileFromPathAsync(path).AsTask(linked.Token));
        }
        linked.Token.ThrowIfCancellationRequested();
        if (_disposed || version != _generation) return;
        // EnsureHandle creates the native handle even if the window has not been shown yet.
        nint handle = new WindowInteropHelper(_owner).EnsureHandle();
        // The manager is fetched once per instance, so the handler is never subscribed twice.
        if (_manager is null)
        {
            _manager = DataTransferManagerInterop.GetForWindow(handle);
            _manager.DataRequested += OnDataRequested;
        }
        _items = ready.ToArray();
        // Trimming the separator turns "C:\Docs\" into the title "Docs"; several items get a
        // count-based title.
        _title = names.Length == 1 ? Path.GetFileName(names[0].TrimEnd(Path.DirectorySeparatorChar)) : $"{names.Length}개 항목 공유";
        DataTransferManagerInterop.ShowShareUIForWindow(handle);
    }

    internal static void Populate(DataPackage package, IReadOnlyList<IStorageItem> selected, string name)
    {
        // Throwing on an empty list lets OnDataRequested report a failure to the share UI.
        if (selected.Count == 0) throw new IOException("공유할 항목이 없습니다.");
        package.Properties.Title = string.IsNullOrWhiteSpace(name) ? "AI탐색기 파일 공유" : name;
        package.RequestedOperation = DataPackageOperation.Copy;
        package.SetStorageItems(selected, true);
    }

    private void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs args)
    {
        // Errors are turned into failure text shown by the share UI instead of escaping the
        // callback.
        try { Populate(args.Request.Data, _items, _title); }
        catch (Exception exceptionValue) { args.Request.FailWithDisplayText("공유 항목을 준비하지 못했습니다: " + exceptionValue.Message); }
    }
    private void OnClosed(object? sender, EventArgs e) => Dispose();
    /// <summary>Cancels any pending preparation and detaches the native data provider.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Raising the generation also stops a ShowAsync that resumes after disposal from showing
        // anything.
        _generation++;
        _closing.Cancel();
        if (_manager is not null) { _manager.DataRequested -= OnDataRequested; _manager = null; }
        _items = [];
        _owner.Closed -= OnClosed;
        _closing.Dispose();
    }
}
