/*
 * Reads a gamepad through SDL3 and supplies the decisions around desktop control: whether input
 * may act given what is in the foreground, which foreground processes block it, and whether a
 * Guide press counts. DesktopControllerService guards its enabled flag and status texts with
 * _gate, so State and SetEnabled can be called while ExecuteAsync runs Run on its own long-running
 * task. DesktopGamepadReader initializes SDL on first use, drains the SDL event queue on every
 * poll, and looks for a gamepad to open at most once per second while none is open.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using QualeZo.Desktop;
using QualeZo.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LorroVel.Sofa;

public sealed partial class DesktopControllerService(WindowsDesktopInputActions actions, ISofaHostActions cartridge, LorroVel.ModuleContracts.CartridgeModuleEnvironment environment, ILogger<DesktopControllerService> logger) : BackgroundService, IDesktopControllerService
{
    /// <summary>
    /// Guards _enabled and the status texts. SetEnabled also resets the input session while holding
    /// it.
    /// </summary>
    private readonly object _gate = new();
    private readonly DesktopControllerInputSession _input = new(actions);
    private bool _enabled;
    private string _message = "Windows-styring er slået fra.";
    /// <summary>
    /// Appended to _message in every state this class returns.
    /// </summary>
    private string _guideWarning = "";
    private string _lastInput = "Venter på controller…";
    private DateTimeOffset _lastInputAt;
    private readonly GuidePressTracker _guide = new();

    internal SofaRuntimeState? RuntimeState { get; set; }

    public DesktopControlState State()
    {
        // Builds the snapshot under the lock, so the flag and the texts always belong together.
        lock (_gate) return new(_enabled, _message + _guideWarning, _lastInput);
    }

    public DesktopControlState SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            _enabled = enabled;
            // Resetting on each toggle drops held buttons and pending input state from before the
            // change.
            _input.Reset();
            _message = enabled ? "Windows-styring er slået til. Venter på controller…" : "Windows-styring er slået fra.";
            // The returned state shows the waiting text, while _lastInput keeps its old value for
            // later State calls.
            return new(_enabled, _message + _guideWarning, "Venter på controller…");
        }
    }

    /// <summary>
    /// LongRunning gives Run its own thread rather than a regular pool worker. The returned task
    /// completes when Run returns.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Factory.StartNew(() => Run(stoppingToken), stoppingToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// Names the first active input in a fixed order: buttons, then triggers, then sticks. Triggers
    /// and sticks count only past 0.5, and null means nothing is active. Example: South and LT held
    /// together give only the A/✕ label.
    /// </summary>
    private static string? ControllerInputName(DesktopControllerFrame frame) => frame.South ? "A/✕" : frame.East ? "B/○" : frame.West ? "X/□" : frame.North ? "Y/△" : frame.Guide ? "Xbox/Guide" : frame.Start ? "Menu/Options" : frame.Back ? "View/Create" : frame.LeftShoulder ? "LB/L1" : frame.RightShoulder ? "RB/R1" : frame.Up ? "D-pad op" : frame.Down ? "D-pad ned" : frame.Left ? "D-pad venstre" : frame.Right ? "D-pad højre" : frame.LeftTrigger > .5f ? "LT/L2" : frame.RightTrigger > .5f ? "RT/R2" : Math.Abs(frame.LeftX) > .5f || Math.Abs(frame.LeftY) > .5f ? "Venstre stick" : Math.Abs(frame.RightX) > .5f || Math.Abs(frame.RightY) > .5f ? "Højre stick" : null;
}

internal sealed class DesktopGamepadReader : IDisposable
{
    /// <summary>
    /// A 128-byte buffer that SDL_PollEvent can write any event into. Only the type is declared
    /// because the events are discarded.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 128)] private struct SdlEvent { [FieldOffset(0)] public uint Type; }
    [DllImport("SDL3.dll", EntryPoint = "SDL_PollEvent", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private static extern bool PollEvent(out SdlEvent value);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetGamepadType", CallingConvention = CallingConvention.Cdecl)] private static extern int GamepadType(nint gamepad);

    [DllImport("SDL3.dll", EntryPoint = "SDL_SetMainReady", CallingConvention = CallingConvention.Cdecl)] private static extern void SetMainReady();
    [DllImport("SDL3.dll", EntryPoint = "SDL_SetHint", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private static extern bool SetHint([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport("SDL3.dll", EntryPoint = "SDL_Init", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private static extern bool Init(uint flags);
    [DllImport("SDL3.dll", EntryPoint = "SDL_Quit", CallingConvention = CallingConvention.Cdecl)] private static extern void Quit();

    [DllImport("SDL3.dll", EntryPoint = "SDL_PumpEvents", CallingConvention = CallingConvention.Cdecl)] private static extern void PumpEvents();
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetGamepads", CallingConvention = CallingConvention.Cdecl)] private static extern nint GetGamepads(out int count);
    [DllImport("SDL3.dll", EntryPoint = "SDL_OpenGamepad", CallingConvention = CallingConvention.Cdecl)] private static extern nint OpenGamepad(uint instanceId);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GamepadConnected", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private static extern bool Connected(nint gamepad);
    [DllImport("SDL3.dll", EntryPoint = "SDL_CloseGamepad", CallingConvention = CallingConvention.Cdecl)] private static extern void CloseGamepad(nint gamepad);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetGamepadButton", CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private static extern bool Button(nint gamepad, int button);
    [DllImport("SDL3.dll", EntryPoint = "SDL_GetGamepadAxis", CallingConvention = CallingConvention.Cdecl)] private static extern short Axis(nint gamepad, int axis);
    [DllImport("SDL3.dll", EntryPoint = "SDL_free", CallingConvention = CallingConvention.Cdecl)] private static extern void Free(nint memory);
    private nint _gamepad;
    private bool _initialized;
    private DateTimeOffset _discoverAt;
    internal bool Initialized => _initialized;
    public bool IsPlayStation { get; private set; }

    public bool Available
    {
        get
        {
            // Initialization is retried on each read until it succeeds. The background-events hint
            // lets the pad be read while another window has focus.
            if (_initialized) return true;
            SetMainReady();
            SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            _initialized = Init(0x2000);
            return _initialized;
        }
    }

    public DesktopControllerFrame? Poll()
    {
        // Axis values are signed 16-bit, so -32768 / 32767 falls just below -1; the clamp keeps
        // sticks within -1..1 and triggers within 0..1.
        static float Stick(short value) => Math.Clamp(value / 32767f, -1, 1);
        static float Trigger(short value) => Math.Clamp(value / 32767f, 0, 1);
        if (!Available) return null;
        PumpEvents();
        // Events are drained and ignored. Pumping keeps the gamepad state current for the reads
        // below.
        while (PollEvent(out _)) { }
        // A disconnected pad is closed, and its handle is zeroed so discovery runs again.
        if (_gamepad != 0 && !Connected(_gamepad)) { CloseGamepad(_gamepad); _gamepad = 0; }
        if (_gamepad == 0 && DateTimeOffset.UtcNow >= _discoverAt)
        {
            // Discovery is throttled to once per second while no pad is open.
            _discoverAt = DateTimeOffset.UtcNow.AddSeconds(1);
            var instances = GetGamepads(out var count);
            try
            {
                // Instance IDs are read as 32-bit values from the array SDL returns. The loop
                // stops at the first pad that opens, and the array is freed in finally.
                for (var i = 0; i < count && _gamepad == 0; i++)
                    _gamepad = OpenGamepad((uint)Marshal.ReadInt32(instances, i * 4));
            }
            finally { if (instances != 0) Free(instances); }
        }
        if (_gamepad == 0) return null;
        // Recomputed on every poll, so it follows whichever pad is currently open.
        IsPlayStation = GamepadType(_gamepad) is 4 or 5 or 6;

        return new(Button(_gamepad, 0), Button(_gamepad, 1), Button(_gamepad, 2),
            Button(_gamepad, 3), Button(_gamepad, 4), Button(_gamepad, 6), Button(_gamepad, 9), Button(_gamepad, 10), Button(_gamepad, 11),
            Button(_gamepad, 12), Button(_gamepad, 13), Button(_gamepad, 14),
            Stick(Axis(_gamepad, 0)), Stick(Axis(_gamepad, 1)), Stick(Axis(_gamepad, 2)), Stick(Axis(_gamepad, 3)),
            Trigger(Axis(_gamepad, 4)), Trigger(Axis(_gamepad, 5)), Button(_gamepad, 5));
    }

    /// <summary>
    /// Clears the handle and the flag after closing, so a later Available call initializes SDL
    /// again.
    /// </summary>
    public void Dispose()
    {
        if (_gamepad != 0) CloseGamepad(_gamepad);
        if (_initialized) Quit();
        _initialized = false;
        _gamepad = 0;
    }
}

internal sealed class DesktopInputFocusGate
{
    private DateTimeOffset? _missingSince;
    private bool _seenSwitcher;

    /// <summary>
    /// A native switcher in front wins when nothing else is. If a switcher this side opened was
    /// seen and is then gone, one Pause is returned. While that opened switcher is open but not in
    /// front, WaitForSwitcher is returned for up to 2 s from the first such call, after which the
    /// general rule applies. Active requires a connected pad, no cartridge, game or native switcher
    /// in front, and no opened switcher that is hidden.
    /// </summary>
    public DesktopFocusDecision Decide(bool connected, bool cartridge, bool game, bool native, bool foregroundMissing, bool switcherOpen, DateTimeOffset now, bool switcherVisible = true)
    {
        if (!switcherOpen) { _missingSince = null; _seenSwitcher = false; }
        if (connected && !cartridge && !game && native && switcherVisible && !foregroundMissing) { _seenSwitcher = switcherOpen; _missingSince = null; return DesktopFocusDecision.NativeSwitcher; }
        if (_seenSwitcher) { _seenSwitcher = false; _missingSince = null; return DesktopFocusDecision.Pause; }
        if (connected && !cartridge && switcherOpen && (foregroundMissing || (!game && !switcherVisible)))
        {
            _missingSince ??= now;
            if (now - _missingSince < TimeSpan.FromSeconds(2)) return DesktopFocusDecision.WaitForSwitcher;
        }
        else _missingSince = null;
        return connected && !cartridge && !game && !native && !(switcherOpen && !switcherVisible) ? DesktopFocusDecision.Active : DesktopFocusDecision.Pause;
    }
}

internal static class DesktopKeyboardPolicy
{
    public static bool CanOpen(bool cartridgeForeground, bool gameForeground) => !cartridgeForeground && !gameForeground;

    /// <summary>
    /// A blank or missing foreground path blocks input, and so does any path that matches one of
    /// the given games.
    /// </summary>
    public static bool BlocksDesktopInput(string? processPath, IEnumerable<Game> games) =>
        string.IsNullOrWhiteSpace(processPath) || games.Any(game => MatchesGame(processPath, game));

    public static bool MatchesGame(string processPath, Game game) => WindowsGameWindow.MatchesGame(processPath, game);
}

internal sealed class GuidePressTracker
{
    private bool _held;
    private bool _startedOutsideCartridge;
    private DateTimeOffset _pressedAt;

    /// <summary>
    /// Returns true only on release, and only when the press began while the cartridge was not in
    /// front and lasted at most 700 ms. Example: a press outside the cartridge at t=0 released at
    /// t=500 gives true; released at t=900 it gives false.
    /// </summary>
    public bool Update(bool pressed, bool cartridgeForeground, DateTimeOffset now)
    {
        if (pressed && !_held)
        {
            _held = true;
            _startedOutsideCartridge = !cartridgeForeground;
            _pressedAt = now;
        }
        else if (!pressed && _held)
        {
            _held = false;
            var opens = _startedOutsideCartridge && now - _pressedAt <= TimeSpan.FromMilliseconds(700);
            _startedOutsideCartridge = false;
            return opens;
        }

        return false;
    }

    /// <summary>
    /// Drops any hold in progress without reporting it. A release after Reset returns false because
    /// no hold is recorded.
    /// </summary>
    public void Reset()
    {
        _held = false;
        _startedOutsideCartridge = false;
    }
}
