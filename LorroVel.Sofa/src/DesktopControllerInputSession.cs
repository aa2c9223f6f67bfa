/*
 * Passes each controller frame through a focus gate before any input is mapped. Update asks
 * DesktopInputFocusGate for a decision based on whether a frame exists, the foreground window
 * kinds and whether the mapper's switcher is open. It then lets the mapper observe the native
 * switcher, resets the mapper, or feeds it the frame; any other decision leaves the mapper
 * untouched. The decision is returned to the caller.
 */
namespace LorroVel.Sofa;

/// <summary>
/// Every field defaults to released or zero, so a frame can be built by naming only the inputs that
/// are active.
/// </summary>
internal readonly record struct DesktopControllerFrame(
    bool South = false,
    bool East = false,
    bool West = false,
    bool North = false,
    bool Back = false,
    bool Start = false,
    bool LeftShoulder = false,
    bool RightShoulder = false,
    bool Up = false,
    bool Down = false,
    bool Left = false,
    bool Right = false,
    float LeftX = 0,
    float LeftY = 0,
    float RightX = 0,
    float RightY = 0,
    float LeftTrigger = 0,
    float RightTrigger = 0,
    bool Guide = false);

internal sealed class DesktopControllerInputSession
{
    private readonly DesktopControllerMapper _mapper;
    private readonly DesktopInputFocusGate _focus;

    public DesktopControllerInputSession(IDesktopInputActions actions)
    {
        _mapper = new DesktopControllerMapper(actions);
        _focus = new DesktopInputFocusGate();
    }

    public bool SwitcherOpen => _mapper.SwitcherOpen;

    public DesktopFocusDecision Update(
        DesktopControllerFrame? frame,
        WindowsDesktopInputActions.ForegroundState foreground,
        DateTimeOffset now)
    {
        // The NativeSwitcher and Active branches dereference frame, so they rely on the gate not
        // choosing them when frame is null.
        var decision = _focus.Decide(
            frame is not null,
            foreground.Cartridge,
            foreground.Game,
            foreground.Native,
            foreground.Missing,
            _mapper.SwitcherOpen,
            now,
            foreground.Switcher);
        switch (decision)
        {
            case DesktopFocusDecision.NativeSwitcher:
                _mapper.ObserveNativeSwitcher(frame!.Value);
                break;
            case DesktopFocusDecision.Pause:
                _mapper.Reset(false);
                break;
            case DesktopFocusDecision.Active:
                _mapper.Update(frame!.Value, now);
                break;
        }
        return decision;
    }

    /// <summary>
    /// Performs the same reset as the Pause branch, with the same false argument.
    /// </summary>
    public void Reset() => _mapper.Reset(false);
}
