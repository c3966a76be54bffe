/*
 * Lets a newly launched program's window be brought to the front only while the user has stayed
 * with this app or with that program. A ForegroundRequest records whether the owner's top-level
 * window was in front and subscribes to system foreground changes, latching the process of every
 * outside window that takes the foreground. RaiseAsync and PresentProcessAsync consult that record
 * before each step and report Presented, UserMoved or Unconfirmed. Native calls go through
 * IForegroundPlatform, and AssociatedLaunch holds the launched process's handle and id.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AIExplorer.Interop;

// A foreground change that happens before Windows completes activation is not the user's intent.
internal sealed class ForegroundRequest : IDisposable
{
    /// <summary>
    /// Capture before launching so that the starting foreground and every later switch are
    /// recorded. Dispose the request to stop observing.
    /// </summary>
    public static ForegroundRequest Capture(nint owner, IForegroundPlatform? platform = null)
        => new(owner, platform ?? NativeForegroundPlatform.Instance);

    private readonly object gate = new();
    /// <summary>
    /// Holds the process ids of outside windows that took the foreground. It is guarded by gate
    /// because event callbacks, checks and Dispose can interleave.
    /// </summary>
    private readonly HashSet<uint> outside = [];
    private readonly IForegroundPlatform platform;
    private readonly nint ownerRoot;
    private readonly bool beganAtOwner;
    private readonly IDisposable observation;
    private bool disposed;

    private ForegroundRequest(nint owner, IForegroundPlatform platform)
    {
        this.platform = platform;
        ownerRoot = platform.RootOwner(owner);
        // A zero root, or an owner that was not in front at capture, disables every later attempt.
        beganAtOwner = ownerRoot != 0 && platform.RootOwner(platform.Foreground) == ownerRoot;
        // If the hook cannot be installed, switches would go unseen, so attempts are disabled.
        try { observation = platform.Observe(Observe); }
        catch { beganAtOwner = false; observation = NoObservation.Instance; }
    }

    // Foreground changes can be serialized before the activation wait resumes; latch each one here.
    private void Observe(nint window)
    {
        lock (gate)
        {
            // Windows in the owner's tree are ignored, and nothing is recorded after Dispose. A
            // window without a process records 0, which blocks every attempt.
            if (disposed || platform.RootOwner(window) == ownerRoot) return;
            outside.Add(platform.ProcessOf(window));
        }
    }

    public bool CanAttempt(uint targetProcess)
    {
        // Sampling the foreground directly covers a switch whose event has not been delivered yet.
        // A momentarily empty foreground during an activation handoff is not a switch.
        if (platform.Foreground is var foreground and not 0) Observe(foreground);
        lock (gate)
            return !disposed && beganAtOwner && outside.All(process => process != 0 && process == targetProcess);
    }

    // Restore first, then re-check; minimizing/restoring is user-visible too.
    public async Task<ForegroundResult> RaiseAsync(nint window, uint process)
    {
        if (window == 0 || !platform.IsWindow(window)) return ForegroundResult.Unconfirmed;
        if (platform.ForegroundBelongsTo(window)) return ForegroundResult.Presented;
        if (!CanAttempt(process)) return ForegroundResult.UserMoved;
        // ShowWindowAsync returns at once, so the 70 ms wait lets the restore and any resulting
        // foreground events land before the re-check.
        if (platform.IsMinimized(window))
        {
            platform.Restore(window);
            await Task.Delay(70).ConfigureAwait(true);
            if (!CanAttempt(process)) return ForegroundResult.UserMoved;
        }
        // After the target process is granted foreground permission, the record is checked once
        // more before activating.
        platform.Allow(process);
        if (!CanAttempt(process)) return ForegroundResult.UserMoved;
        // Success is confirmed only if the foreground is now the window or a window it owns.
        return platform.Activate(window) && platform.ForegroundBelongsTo(window)
            ? ForegroundResult.Presented : ForegroundResult.Unconfirmed;
    }

    public async Task<ForegroundResult> PresentProcessAsync(uint process)
    {
        if (process == 0) return ForegroundResult.Unconfirmed;
        // Polls for up to 1800 ms with 80 ms pauses, about 23 tries, and stops once the user moves
        // elsewhere or a window of the process appears.
        for (var start = Environment.TickCount64; Environment.TickCount64 - start < 1800; await Task.Delay(80).ConfigureAwait(true))
        {
            if (!CanAttempt(process)) return ForegroundResult.UserMoved;
            if (platform.FindProcessWindow(process) is var target and not 0)
                return await RaiseAsync(target, process).ConfigureAwait(true);
        }
        return ForegroundResult.Unconfirmed;
    }

    public void Dispose()
    {
        // Setting disposed under the lock silences late callbacks. The hook is removed outside the
        // lock, and repeated calls return early.
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        observation.Dispose();
    }

    private sealed class NoObservation : IDisposable
    {
        public static readonly NoObservation Instance = new();
        public void Dispose() { }
    }
}

internal sealed class NativeForegroundPlatform : IForegroundPlatform
{
    public static readonly NativeForegroundPlatform Instance = new();
    private const uint GaRoot = 2, GaRootOwner = 3, GwOwner = 4, EventSystemForeground = 3;
    private const int SwRestore = 9;
    private delegate bool EnumWindow(nint window, nint parameter);
    private delegate void ForegroundEvent(nint hook, uint kind, nint window, int objectId, int child,
        uint thread, uint time);

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll", EntryPoint = "IsWindow")] private static extern bool IsWindowNative(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint process);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindow callback, nint parameter);
    [DllImport("user32.dll")] private static extern nint SetWinEventHook(uint first, uint last, nint module,
        ForegroundEvent callback, uint process, uint thread, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(nint hook);

    public nint Foreground => GetForegroundWindow();
    public uint ProcessOf(nint window) { if (window == 0) return 0u; GetWindowThreadProcessId(window, out var process); return process; }
    public nint RootOwner(nint window) => window == 0 ? 0 : GetAncestor(window, GaRootOwner);
    public bool IsWindow(nint window) => IsWindowNative(window);
    public bool IsMinimized(nint window) => IsIconic(window);
    public void Restore(nint window) => ShowWindowAsync(window, SwRestore);
    public void Allow(uint process) { if (process != 0) AllowSetForegroundWindow(process); }
    public bool Activate(nint window) => SetForegroundWindow(window);
    /// <summary>
    /// Walks the owner chain up from the foreground for at most 16 steps, so a dialog owned by the
    /// target still counts as the target being in front.
    /// </summary>
    public bool ForegroundBelongsTo(nint target)
    {
        var hops = 0;
        for (var window = Foreground; window != 0 && hops < 16; hops++, window = GetWindow(window, GwOwner)) if (window == target) return true;
        return false;
    }

    public nint FindProcessWindow(uint process)
    {
        var foreground = Foreground;
        // If the process already holds the foreground, its top-level ancestor is used.
        if (ProcessOf(foreground) == process) return GetAncestor(foreground, GaRoot);
        nint single = 0;
        var count = 0;
        // Otherwise, only visible, unowned top-level windows of the process count. None or several
        // return 0, so no guess is made.
        EnumWindows((window, _) =>
        {
            if (ProcessOf(window) == process && IsWindowVisible(window) && GetWindow(window, GwOwner) == 0) { single = window; count++; }
            return true;
        }, 0);
        return count == 1 ? single : 0;
    }

    public IDisposable Observe(Action<nint> changed) => new Observation(changed);

    private sealed class Observation : IDisposable
    {
        /// <summary>
        /// Native code holds only the delegate's function pointer, so the delegate is kept in a
        /// field, and KeepAlive keeps it reachable until the hook is removed.
        /// </summary>
        private readonly ForegroundEvent callback;
        private nint hook;
        public Observation(Action<nint> changed)
        {
            callback = (_, _, window, _, _, _, _) => changed(window);
            // With zero process and thread, changes from every process are observed. A failure
            // here throws, which the request constructor turns into no attempts.
            hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, 0, callback, 0, 0, 0);
            if (hook == 0) throw new InvalidOperationException("전면 창 변경 추적을 시작하지 못했습니다.");
        }
        public void Dispose()
        {
            // The exchange ensures the hook is removed only once, even when Dispose runs twice.
            var current = Interlocked.Exchange(ref hook, 0);
            if (current != 0) UnhookWinEvent(current);
            GC.KeepAlive(callback);
        }
    }
}

// Keeps one shell-launched handle for targeted exit detection; the caller must dispose it.
internal sealed class AssociatedLaunch : IDisposable
{
    [DllImport("kernel32.dll")] private static extern uint GetProcessId(SafeProcessHandle process);
    private readonly SafeProcessHandle? handle;
    public uint ProcessId { get; }
    public AssociatedLaunch(uint processId) => ProcessId = processId;

    /// <summary>
    /// Takes ownership of the raw handle, which is closed on Dispose. A zero handle leaves
    /// ProcessId at 0, and PresentProcessAsync reports 0 as Unconfirmed.
    /// </summary>
    internal AssociatedLaunch(nint process)
    {
        if (process == 0) return;
        handle = new SafeProcessHandle(process, true);
        ProcessId = GetProcessId(handle);
    }

    /// <summary>
    /// A launch with a process is complete. One the shell refused (access denied or cancelled) is
    /// denied; one handed over without a process, such as to a running app, stays uncertain.
    /// </summary>
    public bool Complete => ProcessId != 0;
    public bool Denied { get; private init; }
    public bool Uncertain => !Complete && !Denied;

    /// <summary>
    /// Awaits a launch: an owned launch gives its own result, any other finished launch gives no
    /// process.
    /// </summary>
    public static async Task<AssociatedLaunch> From(Task launch)
    {
        try
        {
            if (launch is Task<AssociatedLaunch> owned) return await owned.ConfigureAwait(true);
            await launch.ConfigureAwait(true);
            return new AssociatedLaunch(0u);
        }
        catch (System.ComponentModel.Win32Exception denied) when (denied.NativeErrorCode is 5 or 1223)
        {
            return new AssociatedLaunch(0u) { Denied = true };
        }
    }

    public void Dispose() => handle?.Dispose();
}
