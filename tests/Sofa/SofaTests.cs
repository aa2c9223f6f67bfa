/*
 * Tests the Sofa module in two ways: through the host's command pipe for switching desktop
 * control, and directly through DesktopControllerMapper, ControllerKeyboardModel and the module's
 * service registration. The mapper tests pass DesktopControllerFrame values with explicit
 * timestamps to Update. RecordingActions reads the desktop actions back as strings, so each
 * expected list is the exact order of calls. Most mapper tests first prime the mapper with an
 * empty frame, because buttons already held when control starts are ignored until they are
 * released. The readiness test builds its own service providers for each process kind and preview
 * flag, and runs the controller loop as a hosted service.
 */
using LorroVel;
using LorroVel.ModuleContracts;
using LorroVel.Sofa;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QualeZo.Desktop;

namespace Kit.Tests.Sofa;

/// <summary>
/// Sharing KitHostCollection keeps this test from running in parallel with the other tests in that
/// xUnit collection.
/// </summary>
[Collection(KitHostCollection.Name)]
public sealed class SofaHostTests
{
    [Fact]
    public async Task Desktop_control_is_switched_and_read_over_the_command_pipe()
    {
        await using var kit = await KitHost.StartAsync(["sofa"]);

        // Turns control on, reads it back, then turns it off. Every reply is checked only after
        // the sequence, so the status reply reflects the state between the two set requests.
        var on = await kit.SendAsync(new CartridgeRequest(1, "desktop.set", DesktopEnabled: true));
        var status = await kit.SendAsync("desktop.status");
        var off = await kit.SendAsync(new CartridgeRequest(1, "desktop.set", DesktopEnabled: false));

        Assert.True(on.Success);
        Assert.Equal(("desktop_control", true), (on.Code, on.DesktopEnabled));
        Assert.StartsWith("Windows-styring er slået til.", on.Message);
        Assert.Equal((true, "desktop_control", true), (status.Success, status.Code, status.DesktopEnabled));
        Assert.Equal((false, "Windows-styring er slået fra."), (off.DesktopEnabled, off.Message));
    }
}

/// <summary>
/// These tests use no KitHost. They drive the mapper, the keyboard model and the registration code
/// directly.
/// </summary>
public sealed class SofaTests
{
    /// <summary>
    /// Every frame in these tests carries this timestamp unless a test adds milliseconds, so only
    /// the repeat test lets time pass.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Records each desktop action as a short string, where a key event is + or - for down or up,
    /// followed by the key code. CloseKeyboard records nothing while the keyboard is closed, so a
    /// close shows up in Calls only after a toggle opened it.
    /// </summary>
    private sealed class RecordingActions : IDesktopInputActions
    {
        public List<string> Calls { get; } = [];
        public bool KeyboardOpen { get; private set; }
        public void Move(int x, int y) => Calls.Add($"move {x},{y}");
        public void Scroll(int vertical, int horizontal) => Calls.Add($"scroll {vertical},{horizontal}");
        public void MouseButton(bool right, bool down) => Calls.Add((right ? "right " : "left ") + (down ? "down" : "up"));
        public void Key(ushort key, bool down) => Calls.Add((down ? "+" : "-") + key);
        public void ToggleKeyboard() { KeyboardOpen = !KeyboardOpen; Calls.Add("keyboard"); }
        public void KeyboardMove(int horizontal, int vertical) => Calls.Add($"keyboard move {horizontal},{vertical}");
        public void KeyboardPress() => Calls.Add("keyboard press");
        public void KeyboardShift() => Calls.Add("keyboard shift");
        public void CloseKeyboard() { if (!KeyboardOpen) return; KeyboardOpen = false; Calls.Add("keyboard close"); }
        public void ShowKit() => Calls.Add("kit");
        public void OpenTaskSwitcher() => Calls.Add("switcher");
    }

    /// <summary>
    /// Returns a mapper that has already seen an empty frame at T0. The next pressed buttons then
    /// count as fresh presses, not as buttons held when control started.
    /// </summary>
    private static (DesktopControllerMapper Mapper, RecordingActions Actions) Primed()
    {
        var actions = new RecordingActions();
        var mapper = new DesktopControllerMapper(actions);
        mapper.Update(new(), T0);
        return (mapper, actions);
    }

    /// <summary>Feeds the frame, then the same frame with its buttons let go (sticks and triggers kept).</summary>
    private static List<string> Press(DesktopControllerFrame frame)
    {
        var (mapper, actions) = Primed();
        mapper.Update(frame, T0);
        // Only the buttons these tests press are released; triggers and sticks keep their values.
        // A trigger combination therefore sees its main button released while the trigger is still
        // held, and a tilted stick moves once in each of the two frames.
        mapper.Update(frame with { South = false, East = false, LeftShoulder = false, Start = false, Up = false }, T0);
        return actions.Calls;
    }

    [Fact]
    public void Controller_buttons_map_to_pointer_clicks_keys_and_combinations()
    {
        // South clicks the left button. With LeftTrigger held, the same press becomes a right
        // click.
        Assert.Equal(["left down", "left up"], Press(new(South: true)));
        Assert.Equal(["right down", "right up"], Press(new(South: true, LeftTrigger: 1)));
        Assert.Equal(["+27", "-27"], Press(new(East: true)));
        // East alone taps key 27. With LeftTrigger, 17 is held around 90, and the keys are
        // released in reverse order of pressing.
        Assert.Equal(["+17", "+90", "-90", "-17"], Press(new(East: true, LeftTrigger: 1)));
        Assert.Equal(["+18", "+37", "-37", "-18"], Press(new(LeftShoulder: true)));
        Assert.Equal(["+91", "+38", "-38", "-91"], Press(new(Up: true, LeftTrigger: 1)));
        // Start calls ShowKit once, and its release sends nothing.
        Assert.Equal(["kit"], Press(new(Start: true)));
        // 0.58 past a 0.16 deadzone is half travel: 2 + 24 * 0.5^1.7 rounds to 9 px; full tilt is 26 px.
        Assert.Equal(["move 26,-9", "move 26,-9"], Press(new(LeftX: 1, LeftY: -0.58f)));
    }

    [Fact]
    public void Buttons_held_when_control_starts_wait_for_release_and_the_d_pad_repeats()
    {
        var actions = new RecordingActions();
        var mapper = new DesktopControllerMapper(actions);
        // No priming here: South is held in the first two frames, so nothing is sent until an
        // empty frame has released it.
        mapper.Update(new(South: true), T0);
        mapper.Update(new(South: true), T0);
        Assert.Empty(actions.Calls);

        mapper.Update(new(), T0);
        mapper.Update(new(Down: true), T0);
        // Down tapped key 40 at once at T0. At 449 ms it has not repeated yet, because the first
        // repeat needs 450 ms of holding.
        mapper.Update(new(Down: true), T0.AddMilliseconds(449));
        Assert.Equal(["+40", "-40"], actions.Calls);
        mapper.Update(new(Down: true), T0.AddMilliseconds(450));
        mapper.Update(new(Down: true), T0.AddMilliseconds(609));
        mapper.Update(new(Down: true), T0.AddMilliseconds(610));
        // Trace: a tap at 0 ms, a repeat at 450, nothing at 609, and another at 610, which is 160
        // ms after the last one. Three taps of two calls each make 6.
        Assert.Equal(6, actions.Calls.Count);
    }

    [Fact]
    public void Right_trigger_hands_the_controller_to_the_task_switcher_until_reset()
    {
        var (mapper, actions) = Primed();
        // In this frame the trigger opens the task switcher, and the South press in the same frame
        // sends nothing. East in the next frame is ignored as well while the switcher is open.
        mapper.Update(new(South: true, RightTrigger: 1), T0);
        mapper.Update(new(South: true, East: true), T0);
        Assert.Equal(["switcher"], actions.Calls);
        Assert.True(mapper.SwitcherOpen);

        // Reset closes the switcher and sends one tap of key 27, the same key East sends on its
        // own.
        mapper.Reset();
        Assert.Equal(["switcher", "+27", "-27"], actions.Calls);
        Assert.False(mapper.SwitcherOpen);
    }

    [Fact]
    public void North_opens_the_keyboard_and_the_pad_then_types_until_enter_closes_it()
    {
        var (mapper, actions) = Primed();
        // Empty frames between presses release each button, so every press counts as new. While
        // the keyboard is open, the d-pad moves the selection, South presses the selected key and
        // LeftTrigger shifts. RightTrigger taps key 13 and then closes the keyboard, instead of
        // opening the task switcher.
        foreach (var frame in new DesktopControllerFrame[] { new(North: true), new(), new(Right: true), new(), new(South: true), new(), new(LeftTrigger: 1), new(), new(RightTrigger: 1) })
            mapper.Update(frame, T0);
        Assert.Equal(["keyboard", "keyboard move 1,0", "keyboard press", "keyboard shift", "+13", "-13", "keyboard close"], actions.Calls);
        // The keyboard is closed because RightTrigger went through CloseKeyboard, not through a
        // second toggle.
        Assert.False(actions.KeyboardOpen);
    }

    [Fact]
    public void Keyboard_model_lays_out_the_console_layout_and_turns_presses_into_output()
    {
        var rows = ControllerKeyboardModel.BuildRows(false);
        // BuildRows returns one row for each letter row of the layout, plus a trailing action row
        // of five keys.
        Assert.Equal(ConsoleKeyboardLayout.Letters.Length + 1, rows.Length);
        Assert.Equal(["#+=", "Shift", "Mellemrum", "Slet", "Færdig"], rows[^1]);

        var model = new ControllerKeyboardModel();
        // Row 1, column 0 gives 'q'. After ToggleCase, the same key gives 'Q'.
        model.Select(1, 0);
        Assert.Equal(new KeyboardOutput('q', null, false), model.Press());
        model.ToggleCase();
        Assert.Equal(new KeyboardOutput('Q', null, false), model.Press());
        // Moving down from the long letter row onto the short action row snaps to its last key.
        model.Select(3, 10);
        // Move takes the horizontal step first, so (0, 1) moves one row down.
        model.Move(0, 1);
        Assert.Equal((4, 4, "Færdig"), (model.Row, model.Column, model.Selected));
        Assert.True(model.Press().Close);
        model.Move(-1, 0);
        // One column left of Færdig is Slet, which returns key 8 and no character. One column
        // further is Mellemrum, which returns a space.
        Assert.Equal(new KeyboardOutput(null, 8, false), model.Press());
        model.Move(-1, 0);
        Assert.Equal(new KeyboardOutput(' ', null, false), model.Press());
        model.Select(4, 0);
        // The #+= key switches to symbols and returns the default output, since there is nothing
        // to type.
        Assert.Equal(default(KeyboardOutput), model.Press());
        Assert.True(model.Symbols);
        model.Select(1, 0);
        Assert.Equal(ConsoleKeyboardLayout.Symbols[1][0], model.Press().Character);
        // Steps past the edges clamp instead of wrapping: -99 rows ends on row 0, and 99 columns
        // ends on column 9.
        model.Move(99, -99);
        Assert.Equal((0, 9), (model.Row, model.Column));
    }

    /// <summary>
    /// A minimal ISofaHostActions, so the registered services can resolve their host-side
    /// dependency.
    /// </summary>
    private sealed class NoHost : ISofaHostActions
    {
        public string OpenLibrary() => "cartridge_opened";
        public void ShowSettingsFromController() { }
    }

    /// <summary>
    /// Builds a fresh provider with only logging, a GameCatalog under root and NoHost, then lets
    /// the module add its own services for the given process kind and preview flag.
    /// RegisterServices throws for the Worker process, so that case fails before any provider
    /// exists.
    /// </summary>
    private static (ServiceProvider Provider, SofaModuleEntryPoint Entry) Register(CartridgeModuleProcess process, bool preview, string root)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(new GameCatalog(Path.Combine(root, "catalog.sqlite")));
        services.AddSingleton<ISofaHostActions, NoHost>();
        var entry = new SofaModuleEntryPoint();
        entry.RegisterServices(services, new(process, root, preview));
        return (services.BuildServiceProvider(), entry);
    }

    [Fact]
    public async Task Readiness_follows_the_process_preview_and_the_controller_loop()
    {
        var root = Directory.CreateTempSubdirectory("sofa-").FullName;
        try
        {
            var (shell, entry) = Register(CartridgeModuleProcess.Shell, false, root);
            Assert.Equal(new CartridgeModuleStatus(CartridgeModuleReadiness.Ready), await entry.ReadinessAsync(shell, default));
            // The shell process is ready at once and registers no controller service.
            Assert.Null(shell.GetService<IDesktopControllerService>());
            var (preview, _) = Register(CartridgeModuleProcess.Host, true, root);
            Assert.Equal(new CartridgeModuleStatus(CartridgeModuleReadiness.Ready, "preview"), await entry.ReadinessAsync(preview, default));
            // Preview in the host process reports Ready with the detail preview and adds no hosted
            // service, so no controller loop runs.
            Assert.Empty(preview.GetServices<IHostedService>());
            Assert.Equal("sofa_process_invalid", Assert.Throws<InvalidOperationException>(() => Register(CartridgeModuleProcess.Worker, false, root)).Message);
            Assert.Equal("0.2.0", entry.Version);

            await using var host = Register(CartridgeModuleProcess.Host, false, root).Provider;
            // Outside preview in the host process, readiness stays pending until the loop has
            // started.
            Assert.Equal(new CartridgeModuleStatus(CartridgeModuleReadiness.Unavailable, "sofa_start_pending"), await entry.ReadinessAsync(host, default));
            var loop = Assert.Single(host.GetServices<IHostedService>());
            // The single hosted service is the controller service instance itself, so starting it
            // starts the loop that readiness reports on.
            Assert.Same(host.GetRequiredService<IDesktopControllerService>(), loop);
            await loop.StartAsync(default);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while ((await entry.ReadinessAsync(host, default)).DetailCode == "sofa_start_pending" && DateTime.UtcNow < deadline) await Task.Delay(20);
            await loop.StopAsync(default);
            // Off Windows the loop reports that it cannot drive the desktop instead of staying pending.
            if (!OperatingSystem.IsWindows())
                Assert.Equal(new CartridgeModuleStatus(CartridgeModuleReadiness.Unavailable, "sofa_windows_required"), await entry.ReadinessAsync(host, default));
        }
        finally { Directory.Delete(root, true); }
    }
}
