/*
 * Turns controller actions into SendInput events for pointer motion, wheel, buttons and keys, and
 * drives an on-screen controller keyboard. Pointer input is first checked against the foreground
 * window and dropped when it is a game or a native navigation surface. Key-downs are dropped when
 * the keyboard policy refuses or a native surface has focus, while key-ups and button releases are
 * always sent. Keyboard state is read and changed on the Avalonia UI thread, and toggle and close
 * calls bump a request counter so renders queued earlier discard themselves. The keyboard is
 * closed whenever its target window is no longer active.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QualeZo.Desktop;
using QualeZo.Windows;

namespace LorroVel.Sofa;

/// <summary>
/// Sends pointer, wheel and key input to the desktop through SendInput, holding it back while a
/// game, the LorroVel window, a native controller screen or the task switcher has focus.
/// </summary>
public sealed class WindowsDesktopInputActions : IDesktopInputActions
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, [In] Input[] inputs, int size);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder name, int length);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder title, int length);
    /// <summary>
    /// Cached game verdict for one process id, with the time it was computed so it can expire.
    /// </summary>
    private sealed record ForegroundGameState(uint ProcessId, DateTimeOffset CheckedAt, bool IsGame);
    public sealed record ForegroundState(bool Game, bool Cartridge, bool Native, bool Missing, bool Switcher);

    private readonly GameCatalog games;
    private readonly ISofaHostActions host;
    /// <summary>
    /// Replaced as a whole record through Volatile read and write, so callers on other threads see
    /// a matching id, time and verdict.
    /// </summary>
    private ForegroundGameState? _foregroundGame;
    private readonly ControllerKeyboardModel _keyboard;
    private ControllerKeyboardWindow? _keyboardWindow;
    /// <summary>
    /// Volatile because it is set by callers and read inside lambdas posted to the UI thread.
    /// </summary>
    private volatile bool _keyboardOpen;
    /// <summary>
    /// Generation counter: each toggle or close increments it, and a queued render that sees a
    /// different number returns without acting.
    /// </summary>
    private int _keyboardRequest;
    /// <summary>
    /// Foreground window captured when the keyboard opened; typing and rendering only continue
    /// while this target stays active.
    /// </summary>
    private nint _keyboardTarget;
    private KeyboardTargetMonitor? _keyboardMonitor;
    /// <summary>
    /// Type values for the Win32 INPUT record; MouseMove has no absolute flag, so X and Y are
    /// relative deltas.
    /// </summary>
    private const uint Mouse = 0; private const uint Keyboard = 1; private const uint MouseMove = 1;
    private const uint MouseLeftDown = 2, MouseLeftUp = 4, MouseRightDown = 8, MouseRightUp = 16, MouseWheel = 0x800, MouseHorizontalWheel = 0x1000, KeyUp = 2, KeyUnicode = 4;
    public WindowsDesktopInputActions(GameCatalog games, ISofaHostActions host) { this.games = games; this.host = host; _keyboard = new ControllerKeyboardModel(); }
    public bool PlayStation { get; set; }
    public bool TaskSwitcherActive { get; set; }
    public void Move(int x, int y) => SendMouse(x, y, 0, MouseMove);
    /// <summary>
    /// Negative wheel amounts keep their bits through the uint cast, so -120 becomes 0xFFFFFF88,
    /// which Windows reads back as -120.
    /// </summary>
    public void Scroll(int vertical, int horizontal) { if (vertical != 0) SendMouse(0, 0, (uint)vertical, MouseWheel); if (horizontal != 0) SendMouse(0, 0, (uint)horizontal, MouseHorizontalWheel); }
    public void MouseButton(bool right, bool down) => SendMouse(0, 0, 0, right ? down ? MouseRightDown : MouseRightUp : down ? MouseLeftDown : MouseLeftUp);
    public void Key(ushort key, bool down)
    {
        // With the keyboard open over a window that lost focus, a key-down only closes the
        // keyboard and is swallowed.
        if (down && _keyboardOpen && !KeyboardTargetActive())
        {
            CloseKeyboard();
            return;
        }

        // Only key-downs are filtered, so a key released after focus moved still reaches Windows
        // and is not left held.
        if (down &&
            (!CanOpenDesktopKeyboard() || IsNativeControllerNavigationForeground()))
            return;

        Send(new Input
        {
            Type = Keyboard,
            Keyboard = new KeyboardInput
            {
                VirtualKey = key,
                Flags = down ? 0 : KeyUp
            }
        });
    }
    public bool KeyboardOpen => _keyboardOpen;
    public void ShowKit() => host.ShowSettingsFromController();

    public void OpenTaskSwitcher()
    {
        if (!CanOpenDesktopKeyboard())
        {
            return;
        }

        TaskSwitcherActive = true;
        // Ctrl, Alt and Tab go down in that order and come up in reverse, all in one SendInput
        // call so no other input lands between them.
        Input[] keys = [KeyInput(0x11, false), KeyInput(0x12, false), KeyInput(0x09, false), KeyInput(0x09, true), KeyInput(0x12, true), KeyInput(0x11, true)];
        SendInput((uint)keys.Length, keys, Marshal.SizeOf<Input>());
    }

    public void ToggleKeyboard()
    {
        // Opening needs the policy's approval; closing is always allowed.
        if (!_keyboardOpen && !CanOpenDesktopKeyboard())
            return;
        Interlocked.Increment(ref _keyboardRequest);
        _keyboardOpen = !_keyboardOpen;
        // Captured only on opening, so the target stays fixed while the keyboard is shown.
        if (_keyboardOpen) _keyboardTarget = GetForegroundWindow();
        RenderKeyboard();
    }
    public void CloseKeyboard()
    {
        if (!_keyboardOpen)
            return;
        Interlocked.Increment(ref _keyboardRequest);
        _keyboardOpen = false;
        // Hiding is posted to the UI thread because the window belongs to it.
        Avalonia.Threading.Dispatcher.UIThread.Post(HideKeyboard);
    }
    public void KeyboardMove(int horizontal, int vertical)
    {
        if (!_keyboardOpen) return;
        // The open flag is checked again on the UI thread because the keyboard may have closed
        // before the post ran.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (!_keyboardOpen) return; _keyboard.Move(horizontal, vertical); RenderKeyboard(); });
    }

    public void KeyboardShift() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        if (_keyboardOpen)
        {
            _keyboard.ToggleCase();
            RenderKeyboard();
        }
    });

    public void KeyboardPress() => Avalonia.Threading.Dispatcher.UIThread.Post(PressKeyboardOnUi);
    private void PressKeyboardOnUi()
    {
        // Covers both on-screen clicks and controller presses; losing the target closes the
        // keyboard instead of typing.
        if (!_keyboardOpen || !KeyboardTargetActive())
        {
            CloseKeyboard();
            return;
        }
        KeyboardOutput output = _keyboard.Press();
        if (output.Close)
        {
            CloseKeyboard();
            return;
        }
        if (output.Character is { } character) TypeCharacter(character);
        if (output.VirtualKey is { } key)
        {
            // A virtual key output is sent as a full press through Key, so it goes through the
            // same focus checks as direct key input.
            Key(key, true);
            Key(key, false);
        }

        RenderKeyboard();
    }

    private void RenderKeyboard()
    {
        // Snapshot of the generation; a later toggle or close makes this render obsolete.
        int request = _keyboardRequest;
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (request != _keyboardRequest)
                return;
            if (!_keyboardOpen)
            {
                HideKeyboard();
                return;
            }
            // The policy check runs only before the first show, on a pool thread since it may read
            // process and catalog data, and the generation is checked again after the await.
            if (_keyboardWindow?.IsVisible != true)
            {
                bool canOpen = await Task.Run(CanOpenDesktopKeyboard);
                if (request != _keyboardRequest)
                    return;
                if (!_keyboardOpen || !canOpen || !KeyboardTargetActive())
                {
                    CloseKeyboard();
                    return;
                }
            }

            // Created once and reused; clicks select the tapped cell and press it as if from the
            // controller.
            if (_keyboardWindow is null)
            {
                _keyboardWindow = new ControllerKeyboardWindow();
                _keyboardWindow.KeyPressed += (row, column) =>
                {
                    _keyboard.Select(row, column);
                    PressKeyboardOnUi();
                };
            }

            _keyboardWindow.Render(
                _keyboard.Row,
                _keyboard.Column,
                _keyboard.Shift,
                _keyboard.Symbols,
                PlayStation);
            if (!_keyboardWindow.IsVisible)
            {
                // Placing and attaching the monitor only happen when the window goes from hidden
                // to shown, so it does not jump on each render.
                _keyboardWindow.PlaceAtPointer();
                _keyboardWindow.Show();
                try
                {
                    _keyboardMonitor?.Dispose();
                    // Any earlier monitor is disposed first so only one watches the target;
                    // CloseKeyboard is its callback.
                    _keyboardMonitor = new KeyboardTargetMonitor(
                        _keyboardTarget,
                        _keyboardWindow.TryGetPlatformHandle()!.Handle,
                        CloseKeyboard);
                    // Focus may have moved while the window was being shown, so the target is
                    // checked once more.
                    if (!KeyboardTargetActive())
                        CloseKeyboard();
                }
                catch (Win32Exception) { CloseKeyboard(); }
            }
        });
    }

    private void HideKeyboard()
    {
        _keyboardMonitor?.Dispose();
        _keyboardMonitor = null;
        _keyboardWindow?.Hide();
    }

    /// <summary>
    /// Active means the dismiss rule does not fire for the current foreground window and the policy
    /// still allows the keyboard.
    /// </summary>
    private bool KeyboardTargetActive() =>
        !KeyboardTargetMonitor.ShouldDismiss(
            _keyboardTarget,
            GetForegroundWindow())
            && CanOpenDesktopKeyboard();
    private void TypeCharacter(char character)
    {
        if (!KeyboardTargetActive())
        {
            CloseKeyboard();
            return;
        }
        // With the unicode flag the character travels in ScanCode and VirtualKey stays zero, so
        // any UTF-16 unit can be typed.
        Input down = new()
        {
            Type = Keyboard,
            Keyboard = new() { ScanCode = character, Flags = KeyUnicode }
        };
        // Input is a struct, so this copy is independent and changing its flags leaves the down
        // event unchanged.
        Input up = down;
        up.Keyboard.Flags = KeyUnicode | KeyUp;
        SendInput(2, [down, up], Marshal.SizeOf<Input>());
    }

    private bool CanOpenDesktopKeyboard()
    {
        try
        {
            // Any listed I/O, access, database or Win32 failure counts as refusal, so the keyboard
            // stays closed.
            return DesktopKeyboardPolicy.CanOpen(
                IsCartridgeForeground(),
                IsGameForeground());
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException
            or Win32Exception)
        {
            return false;
        }
    }

    public bool IsCartridgeForeground()
    {
        return ForegroundProcessName()?.Equals(
            "LorroVel",
            StringComparison.OrdinalIgnoreCase) == true;
    }

    public bool IsGameForeground() => IsGameForeground(GetForegroundWindow());
    private bool IsGameForeground(nint window)
    {
        // No foreground window, or no owning process, counts as a game so input is held back.
        if (window == 0) return true;
        GetWindowThreadProcessId(window, out uint processId);
        if (processId == 0) return true;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        ForegroundGameState? cached = Volatile.Read(ref _foregroundGame);
        // Reuses the verdict for the same process within two seconds: checked at t, a call at
        // t+1.5s reuses it, one at t+2s recomputes.
        if (cached is { ProcessId: var cachedProcess, CheckedAt: var checkedAt }
            && cachedProcess == processId && now - checkedAt < TimeSpan.FromSeconds(2))
            return cached.IsGame;
        bool game;
        try
        {
            game = DesktopKeyboardPolicy.BlocksDesktopInput(
                WindowsGameWindow.ExecutablePath(checked((int)processId)),
                games.All());
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidOperationException
            or Win32Exception
            or IOException
            or UnauthorizedAccessException)
        {
            // A process whose path cannot be read is treated as a game, keeping desktop input off.
            game = true;
        }
        Volatile.Write(ref _foregroundGame, new ForegroundGameState(processId, now, game));
        return game;
    }

    public bool IsNativeControllerNavigationForeground()
    {
        nint window = GetForegroundWindow();
        return window != 0 && ReadSurface(window, ProcessName(window)).Native;
    }
    /// <summary>Read focus for one controller action.</summary>
    public ForegroundState ReadForeground()
    {
        nint window = GetForegroundWindow();
        // One foreground snapshot feeds every field, so they all describe the same window; Missing
        // is true when there is none.
        string? name = window == 0 ? null : ProcessName(window);
        (bool native, bool switcher) = ReadSurface(window, name);
        return new(
            IsGameForeground(window),
            name?.Equals(
                "LorroVel",
                StringComparison.OrdinalIgnoreCase) == true,
            native,
            window == 0,
            switcher);
    }
    private (bool Native, bool Switcher) ReadSurface(nint window, string? name)
    {
        // Names longer than the 128-character buffers come back truncated.
        StringBuilder className = new(128), windowName = new(128);
        GetClassName(window, className, className.Capacity);
        GetWindowText(window, windowName, windowName.Capacity);
        bool switcher = NativeControllerNavigation.IsTaskSwitcher(
            name,
            className.ToString(),
            windowName.ToString(),
            TaskSwitcherActive);
        // A task switcher also counts as native, and Switcher is only reported true together with
        // Native.
        return NativeControllerNavigation.Contains(name, className.ToString(), windowName.ToString())
            || switcher ? (true, switcher) : (false, false);
    }
    private static string? ForegroundProcessName()
    {
        nint window = GetForegroundWindow(); return window == 0 ? null : ProcessName(window);
    }
    private static string? ProcessName(nint window)
    {
        GetWindowThreadProcessId(window, out uint processId);
        // A process that exited or cannot be opened yields null rather than an exception.
        try { using var process = Process.GetProcessById(checked((int)processId)); return process.ProcessName; }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (Win32Exception) { return null; }
    }

    private void SendMouse(int x, int y, uint data, uint flags) {
        // Button releases always pass so a button is not left held; moves, wheel turns and presses
        // are dropped over games and native surfaces.
        if (flags != MouseLeftUp && flags != MouseRightUp && (IsNativeControllerNavigationForeground() || IsGameForeground())) return;
        Send(new Input { Type = Mouse, Mouse = new MouseInput { X = x, Y = y, Data = data, Flags = flags } });
    }
    private static void Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>());
    private static Input KeyInput(ushort key, bool up = false) =>
        new() { Type = Keyboard, Keyboard = new KeyboardInput { VirtualKey = key, Flags = up ? KeyUp : 0 } };

    /// <summary>
    /// Mouse and keyboard data overlay at offset 8, as in the Win32 INPUT union; the total size is
    /// what SendInput receives as its size argument.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public MouseInput Mouse;
        [FieldOffset(8)] public KeyboardInput Keyboard;
    }
    private struct MouseInput { public int X, Y; public uint Data, Flags, Time; public nint ExtraInfo; }
    private struct KeyboardInput { public ushort VirtualKey, ScanCode; public uint Flags, Time; public nint ExtraInfo; }
}
