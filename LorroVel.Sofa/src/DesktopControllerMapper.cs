/*
 * Turns successive gamepad snapshots into mouse, wheel and key actions sent through
 * IDesktopInputActions. Update is called once per frame with the current time. It compares each
 * frame with the stored previous frame, so buttons act on the frame they go down, and it keeps
 * mouse-button, wheel-remainder and repeat timers between calls. It runs in modes: waiting for
 * every button to be released, on-screen keyboard open, task switcher open, and normal pointer
 * mode, where holding the left trigger turns face buttons and the d-pad into shortcut combos.
 * Reset and ObserveNativeSwitcher release held mouse buttons and force a new release wait.
 */
using System.Linq;
using QualeZo.Desktop;

namespace LorroVel.Sofa;

public interface IDesktopInputActions
{
    void Move(int x, int y);
    void Scroll(int vertical, int horizontal);
    void MouseButton(bool right, bool down);
    void Key(ushort key, bool down);
    void ToggleKeyboard();
    bool KeyboardOpen { get; }
    void KeyboardMove(int horizontal, int vertical);
    void KeyboardPress();
    void CloseKeyboard();
    void ShowKit();
    /// <summary>
    /// The default does nothing, so implementations without a shift action need not override it.
    /// </summary>
    void KeyboardShift() { }

    /// <summary>
    /// The default sends raw downs for the codes the mapper names Control, Alt and Tab, then ups in
    /// reverse order. Implementations may override it.
    /// </summary>
    void OpenTaskSwitcher()
    {
        Key(17, true); Key(18, true); Key(9, true);
        Key(9, false); Key(18, false); Key(17, false);
    }
}

internal sealed class DesktopControllerMapper(IDesktopInputActions actions)
{
    /// <summary>
    /// These key codes go straight to actions.Key. Tap and Combo send each one as a down/up pair.
    /// </summary>
    private const ushort Alt = 18, Control = 17, Shift = 16, Win = 91, Tab = 9, Enter = 13, Escape = 27, Backspace = 8;
    private const ushort Up = 38, Down = 40, Left = 37, Right = 39;
    /// <summary>
    /// Stick magnitude below which pointer movement is zero. MovePointer stretches the remaining
    /// 0.16–1.0 span to 0–1 by dividing by 0.84.
    /// </summary>
    private const float Deadzone = 0.16f;

    /// <summary>
    /// The last frame handled and the source of every Rising edge test. Each path through Update
    /// that acts stores the current frame here before returning.
    /// </summary>
    private DesktopControllerFrame _previous;
    /// <summary>
    /// Stays false until a first frame is stored, so no edge is ever computed against a default
    /// frame.
    /// </summary>
    private bool _primed;
    /// <summary>
    /// Starts true, so buttons already held at startup, or when a mode ends, trigger nothing until
    /// everything is let go.
    /// </summary>
    private bool _waitingForRelease = true;
    private bool _leftMouse;
    private bool _rightMouse;
    private bool _switcherOpen;
    private DateTimeOffset _repeatAt;
    /// <summary>
    /// Holds what is currently repeating: 1–4 for a d-pad direction, 5 for backspace, 0 for
    /// nothing.
    /// </summary>
    private int _repeatDirection;
    private DateTimeOffset _lastDirectionAt;
    /// <summary>
    /// Together with _lastDirectionAt, this drops a second emit of the same direction when it is
    /// pressed again within 80 ms.
    /// </summary>
    private int _lastDirectionCode;
    /// <summary>
    /// Fractional wheel amounts carried between frames, so small tilts still scroll after a few
    /// frames.
    /// </summary>
    private double _wheelY, _wheelX;
    /// <summary>
    /// Set once the left stick moves while the keyboard is open. It makes South a held left click
    /// instead of a key press until the d-pad is touched again.
    /// </summary>
    private bool _keyboardPointer;

    public bool SwitcherOpen => _switcherOpen;

    public void Update(DesktopControllerFrame frame, DateTimeOffset now)
    {
        // After this mapper opens the task switcher, every frame goes to ObserveNativeSwitcher
        // until Reset clears _switcherOpen.
        if (_switcherOpen)
        {
            ObserveNativeSwitcher(frame);
            return;
        }
        if (_waitingForRelease)
        {
            if (!frame.South)
            {
                // Mouse buttons held from before are released as soon as South is up, even while
                // other held buttons keep the wait going.
                if (_leftMouse) { actions.MouseButton(false, false); _leftMouse = false; }
                if (_rightMouse) { actions.MouseButton(true, false); _rightMouse = false; }
            }
            // Any held button, or a trigger past 0.55, extends the wait. The first fully idle
            // frame becomes the baseline for edge detection.
            if (HasHeldButtons(frame)) return;
            _waitingForRelease = false;
            _previous = frame;
            _primed = true;
            return;
        }
        if (!_primed)
        {
            _previous = frame;
            _primed = true;
            return;
        }

        // 0.55 is the trigger press threshold, the same one HasHeldButtons uses. The left trigger
        // is a modifier, so the right trigger counts only when the left does not; for example,
        // both at 0.8 gives leftTrigger true and rightTrigger false.
        var leftTrigger = frame.LeftTrigger >= 0.55f;
        var leftTriggerWasDown = _previous.LeftTrigger >= 0.55f;
        var rightTrigger = frame.RightTrigger >= 0.55f && !leftTrigger;
        var rightTriggerWasDown = _previous.RightTrigger >= 0.55f && !leftTriggerWasDown;
        // A plain North press toggles the keyboard. If the keyboard ends up closed, a release wait
        // starts so that still-held buttons do nothing.
        if (Rising(frame.North, _previous.North) && !leftTrigger && !rightTrigger)
        {
            actions.ToggleKeyboard();
            _keyboardPointer = false;
            _previous = frame;
            _repeatDirection = 0;
            if (!actions.KeyboardOpen) _waitingForRelease = true;
            return;
        }

        if (actions.KeyboardOpen)
        {
            // Both sticks keep moving the pointer and scrolling. Face buttons, shoulders and the
            // d-pad drive the keyboard instead.
            MovePointer(frame.LeftX, frame.LeftY);
            Scroll(frame.RightX, frame.RightY);
            if (Math.Abs(frame.LeftX) >= Deadzone || Math.Abs(frame.LeftY) >= Deadzone) _keyboardPointer = true;
            if (frame.Up || frame.Down || frame.Left || frame.Right) _keyboardPointer = false;
            var holdPress = _keyboardPointer && frame.South;
            if (_leftMouse != holdPress) { actions.MouseButton(false, holdPress); _leftMouse = holdPress; }
            // East closes the keyboard and skips every other keyboard action for this frame.
            if (Rising(frame.East, _previous.East)) { actions.CloseKeyboard(); _waitingForRelease = true; }
            else
            {
                if (!_keyboardPointer && Rising(frame.South, _previous.South)) actions.KeyboardPress();
                if (Rising(frame.West, _previous.West)) Tap(Backspace);
                if (Rising(frame.LeftShoulder, _previous.LeftShoulder)) Tap(Left);
                if (Rising(frame.RightShoulder, _previous.RightShoulder)) Tap(Right);
                if (leftTrigger && !leftTriggerWasDown) actions.KeyboardShift();
                if (rightTrigger && !rightTriggerWasDown) { Tap(Enter); actions.CloseKeyboard(); }
                if (Rising(frame.Up, _previous.Up)) actions.KeyboardMove(0, -1);
                if (Rising(frame.Down, _previous.Down)) actions.KeyboardMove(0, 1);
                if (Rising(frame.Left, _previous.Left)) actions.KeyboardMove(-1, 0);
                if (Rising(frame.Right, _previous.Right)) actions.KeyboardMove(1, 0);
                // Any action above may have closed the keyboard. If it did, wait for a full
                // release before normal mode resumes.
                if (!actions.KeyboardOpen) _waitingForRelease = true;
            }
            _previous = frame;
            return;
        }

        // Mouse buttons are released before the switcher opens, so no drag stays held while
        // switching.
        if (rightTrigger && !rightTriggerWasDown)
        {
            ReleaseMouse();
            actions.OpenTaskSwitcher();
            _switcherOpen = true;
            _previous = frame;
            return;
        }

        MovePointer(frame.LeftX, frame.LeftY);
        Scroll(frame.RightX, frame.RightY);
        // South is a left click, or a right click while the left trigger is held. Button state is
        // sent only on transitions, so each press gives one down and one up.
        var left = frame.South && !leftTrigger;
        var right = frame.South && leftTrigger;
        if (_leftMouse != left) { actions.MouseButton(false, left); _leftMouse = left; }
        if (_rightMouse != right) { actions.MouseButton(true, right); _rightMouse = right; }
        if (Rising(frame.East, _previous.East) && !leftTrigger) Tap(Escape);

        // With the left trigger held, East, West and North send Control+Z, C and V. Start taps
        // Win, the shoulders send Win+Shift+arrow, and the d-pad sends Win+arrow.
        if (leftTrigger)
        {
            if (Rising(frame.East, _previous.East)) Combo(Control, (ushort)'Z');
            if (Rising(frame.West, _previous.West)) Combo(Control, (ushort)'C');
            if (Rising(frame.North, _previous.North)) Combo(Control, (ushort)'V');
            if (Rising(frame.Start, _previous.Start)) Tap(Win);
            if (Rising(frame.LeftShoulder, _previous.LeftShoulder)) Combo(Win, Shift, Left);
            if (Rising(frame.RightShoulder, _previous.RightShoulder)) Combo(Win, Shift, Right);
            if (Rising(frame.Up, _previous.Up)) Combo(Win, Up);
            if (Rising(frame.Down, _previous.Down)) Combo(Win, Down);
            if (Rising(frame.Left, _previous.Left)) Combo(Win, Left);
            if (Rising(frame.Right, _previous.Right)) Combo(Win, Right);
        }
        else
        {
            // West taps Backspace on its press edge and keeps tapping while held. The first repeat
            // waits 350 ms because the previous West was up; later repeats come every 75 ms.
            // Example: a press at t=0 taps and schedules t=350, a tap at t=350 schedules t=425,
            // and so on.
            if (Rising(frame.West, _previous.West) || (frame.West && now >= _repeatAt && _repeatDirection == 5)) { Tap(Backspace); _repeatAt = now.AddMilliseconds(_previous.West ? 75 : 350); _repeatDirection = 5; }
            if (Rising(frame.LeftShoulder, _previous.LeftShoulder)) Combo(Alt, Left);
            if (Rising(frame.RightShoulder, _previous.RightShoulder)) Combo(Alt, Right);
            if (Rising(frame.Start, _previous.Start)) actions.ShowKit();
            // The d-pad taps arrow keys, with the timing rules in RepeatDirection.
            RepeatDirection(frame, now, direction => Tap(direction), true);
        }

        _previous = frame;
    }

    public void Reset(bool cancelSwitcher = true)
    {
        ReleaseMouse();
        // Escape is sent only when this mapper opened the switcher and the caller asks to cancel
        // it.
        if (_switcherOpen && cancelSwitcher) Tap(Escape);
        actions.CloseKeyboard();
        _switcherOpen = _primed = false;
        _waitingForRelease = true;
        _repeatDirection = 0;
        _lastDirectionCode = 0;
        _lastDirectionAt = default;
        _wheelX = _wheelY = 0;
    }

    /// <summary>
    /// Sends no keys. It releases the mouse, closes the keyboard and starts a release wait, so the
    /// buttons used in the switcher do not act once it is gone.
    /// </summary>
    public void ObserveNativeSwitcher(DesktopControllerFrame frame)
    {
        ReleaseMouse();
        actions.CloseKeyboard();
        _previous = frame;
        _waitingForRelease = true;
    }

    private void ReleaseMouse()
    {
        // An up is sent only for a button recorded as down, which avoids stray releases.
        if (_leftMouse) actions.MouseButton(false, false);
        if (_rightMouse) actions.MouseButton(true, false);
        _leftMouse = _rightMouse = false;
    }

    private static bool Rising(bool current, bool previous) => current && !previous;
    /// <summary>
    /// Back and Guide are counted even though this mapper never maps them, so holding them still
    /// delays the end of a release wait. Sticks are left out.
    /// </summary>
    private static bool HasHeldButtons(DesktopControllerFrame frame) =>
        frame.South || frame.East || frame.West || frame.North || frame.Back || frame.Guide || frame.Start ||
        frame.LeftShoulder || frame.RightShoulder || frame.Up || frame.Down || frame.Left || frame.Right ||
        frame.LeftTrigger >= 0.55f || frame.RightTrigger >= 0.55f;

    private void MovePointer(float x, float y)
    {
        // Converts stick tilt to pixels per frame: 0 inside the deadzone, otherwise 2 + 24 ×
        // normalized^1.7. Small tilts give fine moves and full tilt gives 26. Example: 0.58
        // normalizes to 0.42 / 0.84 = 0.5; 0.5^1.7 ≈ 0.308, so 2 + 7.39 rounds to 9.
        int Scale(float value)
        {
            var magnitude = Math.Abs(value);
            if (magnitude < Deadzone) return 0;
            var normalized = (magnitude - Deadzone) / 0.84f;
            return (int)Math.Round(Math.Sign(value) * (2 + 24 * Math.Pow(normalized, 1.7)));
        }

        var moveX = Scale(x);
        var moveY = Scale(y);
        if (moveX != 0 || moveY != 0) actions.Move(moveX, moveY);
    }

    /// <summary>
    /// Each tilt past 0.2 adds 34 × tilt per frame; Y is negated. Only whole units are sent, and
    /// the truncated fraction is kept with its sign. Example: y = -0.25 adds 8.5 per frame, sending
    /// 8, then 9, then 8 again.
    /// </summary>
    private void Scroll(float x, float y)
    {
        if (Math.Abs(y) > 0.2f) _wheelY += -y * 34;
        if (Math.Abs(x) > 0.2f) _wheelX += x * 34;
        var vertical = (int)_wheelY;
        var horizontal = (int)_wheelX;
        _wheelY -= vertical;
        _wheelX -= horizontal;
        if (vertical != 0 || horizontal != 0) actions.Scroll(vertical, horizontal);
    }

    /// <summary>
    /// Only one direction counts per frame, in the order Up, Down, Left, Right. A new direction
    /// emits at once unless the same one was emitted under 80 ms ago. While held, it repeats first
    /// after 450 ms and then every 160 ms, so holding Left from t=0 emits at 0, 450, 610 and 770.
    /// Repeats happen only when allowRepeat is true.
    /// </summary>
    private void RepeatDirection(DesktopControllerFrame frame, DateTimeOffset now, Action<ushort> emit, bool allowRepeat)
    {
        var direction = frame.Up ? Up : frame.Down ? Down : frame.Left ? Left : frame.Right ? Right : (ushort)0;
        if (direction == 0)
        {
            // Releasing the d-pad clears only a d-pad repeat (codes 1–4), so a backspace repeat
            // (code 5) survives.
            if (_repeatDirection is >= 1 and <= 4) _repeatDirection = 0;
            return;
        }

        var code = direction == Up ? 1 : direction == Down ? 2 : direction == Left ? 3 : 4;
        if (_repeatDirection != code)
        {
            if (code != _lastDirectionCode || now - _lastDirectionAt >= TimeSpan.FromMilliseconds(80)) { emit(direction); _lastDirectionCode = code; _lastDirectionAt = now; }
            _repeatAt = now.AddMilliseconds(450);
            _repeatDirection = code;
        }
        else if (allowRepeat && now >= _repeatAt)
        {
            emit(direction);
            _lastDirectionCode = code;
            _lastDirectionAt = now;
            _repeatAt = now.AddMilliseconds(160);
        }
    }

    private void Tap(ushort key)
    {
        actions.Key(key, true);
        actions.Key(key, false);
    }

    private void Combo(ushort modifier, ushort key) => Combo([modifier], key);
    private void Combo(ushort first, ushort second, ushort key) => Combo([first, second], key);

    /// <summary>
    /// Modifiers go down in order and come up in reverse. The releases sit in finally, so they are
    /// still sent if the tap throws.
    /// </summary>
    private void Combo(ushort[] modifiers, ushort key)
    {
        foreach (var modifier in modifiers) actions.Key(modifier, true);
        try { Tap(key); }
        finally { foreach (var modifier in Enumerable.Reverse(modifiers)) actions.Key(modifier, false); }
    }
}
