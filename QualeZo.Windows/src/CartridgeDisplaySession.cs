/*
 * Keeps, under one lock, whether a display session is active and which display it uses; while a
 * session is active, DestinationOr returns that display instead of the caller's next-launch
 * choice.
 */
namespace QualeZo.Windows;

internal sealed class CartridgeDisplaySession
{
    private readonly object _gate = new();
    private bool _active;
    private string? _displayId;

    public bool IsActive { get { lock (_gate) return _active; } }

    public void Start(string displayId)
    {
        lock (_gate)
        {
            _displayId = displayId;
            _active = true;
        }
    }

    public void End()
    {
        lock (_gate)
        {
            _active = false;
            _displayId = null;
        }
    }

    public string? DestinationOr(string? nextLaunchDisplayId)
    {
        lock (_gate) return _active ? _displayId : nextLaunchDisplayId;
    }
}
