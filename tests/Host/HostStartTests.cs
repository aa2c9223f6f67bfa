/*
 * Tests the Windows host. Several tests start a KitHost, send requests over its command pipe and
 * check replies and refusal codes, while the rest call start-up helpers directly against temporary
 * directories. The tests share an xUnit collection, so they do not run in parallel with each
 * other. This matters because one of them changes a process environment variable and redirects
 * Console output.
 */
using System.Text.Json;
using LorroVel;
using QualeZo.Windows;

namespace Kit.Tests.Host;

[Collection(KitHostCollection.Name)]
public sealed class HostStartTests
{
    [Fact]
    public async Task Host_answers_module_status_over_the_command_pipe()
    {
        // Only "sofa" is passed at start, and the reply is expected to report sofa as active and
        // store as disabled.
        await using var kit = await KitHost.StartAsync(["sofa"]);
        var reply = await kit.SendAsync("modules.status");
        Assert.True(reply.Success);
        Assert.Contains(reply.Modules!, m => m.Id == "sofa" && m.State == "active");
        Assert.Contains(reply.Modules!, m => m.Id == "store" && m.State == "disabled");
    }

    // Checks in the pipe host run in order: version, retired install operations, module plan.
    [Fact]
    public async Task Host_refuses_unknown_versions_retired_installs_and_disabled_modules()
    {
        await using var kit = await KitHost.StartAsync();
        // Protocol version 2 is refused before the operation name is looked at.
        Assert.Equal("unsupported_version", (await kit.SendAsync(new CartridgeRequest(2, "modules.status"))).Code);
        Assert.Equal("game_installation_retired", (await kit.SendAsync("game.install", "spil")).Code);
        // download.* belongs to the disabled store, but the retired operation is named first.
        Assert.Equal("game_installation_retired", (await kit.SendAsync("download.verify")).Code);
        foreach (var operation in new[] { "store.catalog", "download.start", "hub.status", "television.off", "desktop.status" })
            Assert.Equal("module_disabled", (await kit.SendAsync(operation)).Code);
        // game.status sent without a game id is refused on the id. The next request supplies one,
        // so the unknown operation name is what fails.
        Assert.Equal("invalid_game_id", (await kit.SendAsync("game.status")).Code);
        Assert.Equal("unknown_operation", (await kit.SendAsync("game.ukendt", "spil")).Code);
    }

    // kit.buttons and display.list: the Kit's buttons are listed and only steam_machine_ buttons toggle;
    // displays come with the television list (none without Home Assistant).
    [Fact]
    public async Task Host_lists_and_toggles_kit_buttons_and_lists_displays()
    {
        await using var kit = await KitHost.StartAsync();
        // Assert.Single also pins down that a default start lists exactly one button.
        var button = Assert.Single((await kit.SendAsync("kit.buttons")).KitButtons!);
        Assert.False(button.Hidden);
        var toggled = await kit.SendAsync(new CartridgeRequest(1, "kit.button.toggle", ButtonId: button.Id));
        // The toggle reply already carries the updated list. The separate kit.buttons request that
        // follows shows the hidden state is kept between requests.
        Assert.True(Assert.Single(toggled.KitButtons!).Hidden);
        Assert.True(Assert.Single((await kit.SendAsync("kit.buttons")).KitButtons!).Hidden);
        // The two refusals separate format from existence. "lys" lacks the steam_machine_ prefix,
        // while the second id has it but names no button.
        Assert.Equal("invalid_button_id", (await kit.SendAsync(new CartridgeRequest(1, "kit.button.toggle", ButtonId: "lys"))).Code);
        Assert.Equal("button_not_found", (await kit.SendAsync(new CartridgeRequest(1, "kit.button.toggle", ButtonId: "steam_machine_ukendt"))).Code);

        var displays = await kit.SendAsync("display.list");
        Assert.Equal("displays", displays.Code);
        Assert.NotNull(displays.Displays);
        Assert.Empty(displays.Televisions!);

        // The window that moved reports back, and the launcher that asked sees its own request finished.
        var moves = new CartridgeDisplayMoveStore(kit.Root);
        // The test process acts as both the requester and the moved window, so one identity
        // requests, begins and completes the same move.
        var self = CartridgeProcessIdentity.Read(Environment.ProcessId);
        var move = moves.Request(self, "tv", true);
        Assert.True(moves.Complete(moves.Begin(self)!, true));
        Assert.Equal("ready", moves.Completed(self, move.Id)?.State);
    }

    // --cartridge-preview --verify-modules composes every bundled module with validation and
    // prints the modules and the assemblies that supply the module services.
    [Fact]
    public void Composition_check_resolves_every_bundled_module()
    {
        var root = Directory.CreateTempSubdirectory("kit-verify-").FullName;
        // The selection file enables four modules, yet the report checked below is expected to
        // list five. The assembly list is compared in order, and that order differs from the
        // selection order.
        File.WriteAllText(Path.Combine(root, CartridgeModuleSelection.FileName),
            JsonSerializer.Serialize(new { formatVersion = 1, enabled = new[] { "sofa", "store", "sharing", "home-assistant" } }));
        var console = Console.Out;
        var output = new StringWriter();
        try
        {
            Environment.SetEnvironmentVariable("QUALEZO_CARTRIDGE_PREVIEW_ROOT", "relativ");
            // A relative preview root is refused with an exception before the valid root is set.
            Assert.Throws<InvalidOperationException>(() => CartridgeCompositionVerification.RunBundled());
            Environment.SetEnvironmentVariable("QUALEZO_CARTRIDGE_PREVIEW_ROOT", root);
            // Output is redirected only after the failing call, so the writer holds nothing but
            // the report that is parsed as JSON afterwards.
            Console.SetOut(output);
            Assert.Equal(0, CartridgeCompositionVerification.RunBundled());
        }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("QUALEZO_CARTRIDGE_PREVIEW_ROOT", null);
            Directory.Delete(root, true);
        }
        // The writer keeps its text after the console is restored in the finally block, so the
        // report can be parsed after cleanup.
        using var report = JsonDocument.Parse(output.ToString());
        Assert.Equal(5, report.RootElement.GetProperty("modules").GetArrayLength());
        Assert.Equal(["LorroVel.Store", "LorroVel.Sharing", "LorroVel.HomeAssistant", "LorroVel.Sofa"],
            report.RootElement.GetProperty("assemblies").EnumerateArray().Select(a => a.GetString()));
    }

    // As Program.Main runs it: old installers are removed, the install flag and the update
    // restart snapshot are consumed once.
    [Fact]
    public void Startup_housekeeping_cleans_installers_and_consumes_flags_once()
    {
        var root = Directory.CreateTempSubdirectory("kit-update-").FullName;
        try
        {
            // With the running version set to 0.2.0, the first two files are expected to be
            // removed and the later-version download and the unrelated text file kept. In ordinal
            // order uppercase sorts before lowercase, so the two survivors already match
            // names[2..].
            string[] names = ["QualeZo-0.1.9-Setup.exe", "SteamMachineHelper-0.2.0-Setup.install.log", "QualeZo-0.2.1-Setup.exe.download", "noter.txt"];
            foreach (var name in names) File.WriteAllText(Path.Combine(root, name), "");
            UpdateCacheCleanup.Run(root, new Version(0, 2, 0));
            Assert.Equal(names[2..], Directory.GetFiles(root).Select(Path.GetFileName).Order(StringComparer.Ordinal));

            File.WriteAllText(Path.Combine(root, StartupVisibility.InstallRequestFileName), "");
            // The first call finds and consumes the flag file; the second call sees nothing left.
            Assert.True(StartupVisibility.ConsumeInstallRequest(root));
            Assert.False(StartupVisibility.ConsumeInstallRequest(root));

            var now = DateTimeOffset.UtcNow;
            UpdateRestartState.Save(root, new("0.2.0", now, true, "settings"));
            // A four-part Version(0,2,0,0) is expected to match the saved "0.2.0". The second
            // Consume returns null because the snapshot is used up.
            Assert.Equal("settings", UpdateRestartState.Consume(root, new Version(0, 2, 0, 0), now)?.KitPage);
            Assert.Null(UpdateRestartState.Consume(root, new Version(0, 2, 0), now));
        }
        finally { Directory.Delete(root, true); }
    }

    // The rules the start-up choices rest on: a restart snapshot counts only for a finished,
    // recent update, and --show wins over the hidden-start arguments.
    [Fact]
    public void Startup_ignores_unfinished_or_stale_updates_and_show_wins()
    {
        var root = Directory.CreateTempSubdirectory("kit-update-").FullName;
        try
        {
            var now = DateTimeOffset.UtcNow;
            UpdateRestartState.Save(root, new("0.2.1", now, false, "dashboard"));
            Assert.Null(UpdateRestartState.Consume(root, new Version(0, 2, 0), now));
            // The refused snapshot is still deleted, so a stale file cannot be picked up at a
            // later start.
            Assert.False(File.Exists(Path.Combine(root, UpdateRestartState.FileName)));
            UpdateRestartState.Save(root, new("0.2.0", now.AddHours(-1), false, "dashboard"));
            Assert.Null(UpdateRestartState.Consume(root, new Version(0, 2, 0), now));
        }
        finally { Directory.Delete(root, true); }
        // The flag match is expected to ignore case, since "--BACKGROUND" still starts hidden.
        Assert.True(StartupVisibility.StartHidden(["--BACKGROUND"]));
        Assert.True(StartupVisibility.StartHidden(["--open-cartridge"]));
        Assert.False(StartupVisibility.StartHidden(["--background", "--show"]));
        Assert.False(StartupVisibility.StartHidden([]));
    }
}
