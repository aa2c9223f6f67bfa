/*
 * Keeps at most one pending close request, tied to one process ID and valid for 30 seconds after
 * arming. When the process changes, TakeOnExit returns the request only if the armed process has
 * just gone away. All reads and writes go through one lock.
 */
namespace QualeZo.Windows;

internal sealed record CartridgeCloseRequest(bool Sleep, int ProcessId, DateTimeOffset ExpiresAt, string? ActionId = null, bool TelevisionOffSent = false);

internal sealed class CartridgeCloseIntent
{
    private readonly object _gate = new();
    private CartridgeCloseRequest? _pending;

    public void Arm(bool sleep, int processId, DateTimeOffset now, string? actionId = null, bool televisionOffSent = false)
    {
        lock (_gate) _pending = new(sleep, processId, now.AddSeconds(30), actionId, televisionOffSent);
    }

    public CartridgeCloseRequest? TakeOnExit(int? previousProcessId, int? currentProcessId, DateTimeOffset now)
    {
        lock (_gate)
        {
            var pending = _pending;
            if (pending is null) return null;
            // If the armed process is still current and the window is open, keep waiting and leave
            // the request in place.
            if (currentProcessId == pending.ProcessId && pending.ExpiresAt > now) return null;
            _pending = null;
            // The request is already cleared; it is returned only for a clean exit. Armed 42,
            // previous 42, current null gives the request; current 7 gives null.
            return previousProcessId == pending.ProcessId && currentProcessId is null && pending.ExpiresAt > now ? pending : null;
        }
    }

    public bool IsWaiting(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_pending is null) return false;
            if (_pending.ExpiresAt > now) return true;
            _pending = null;
            return false;
        }
    }
}
