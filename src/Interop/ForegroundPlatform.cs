/*
 * The native calls that ForegroundRequest makes to watch and change the foreground window, kept
 * behind an interface so a fake platform can stand in for user32, and the outcome of one attempt.
 */
namespace AIExplorer.Interop;

internal interface IForegroundPlatform
{
    nint Foreground { get; }
    uint ProcessOf(nint window);
    nint RootOwner(nint window);
    bool IsWindow(nint window);
    bool IsMinimized(nint window);
    void Restore(nint window);
    void Allow(uint process);
    bool Activate(nint window);
    bool ForegroundBelongsTo(nint window);
    nint FindProcessWindow(uint process);
    IDisposable Observe(Action<nint> changed);
}

internal enum ForegroundResult { Presented, Denied, UserMoved, Unconfirmed }
