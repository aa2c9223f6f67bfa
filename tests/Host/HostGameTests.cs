using System.Net;
using LorroVel;
using Microsoft.Extensions.DependencyInjection;
using QualeZo.Windows;

namespace Kit.Tests.Host;

[Collection(KitHostCollection.Name)]
public sealed class HostGameTests : IDisposable
{
    private readonly string _outside = Directory.CreateTempSubdirectory("kit-game-").FullName;

    public void Dispose() => Directory.Delete(_outside, true);

    // A game added to the library is listed, launched for the current players, and once it
    // exits the monitor finishes the session: playtime recorded, saves backed up through Ludusavi.
    [Fact]
    public async Task Added_game_is_launched_and_its_session_finished_with_playtime()
    {
        HostGames.InstallLudusavi();
        await using var kit = await KitHost.StartAsync();
        var saves = Directory.CreateDirectory(Path.Combine(_outside, "Saves")).FullName;
        var game = HostGames.Add(kit, $"echo sejr > '{saves}/slot.sav'\nsleep 2");
        Assert.Equal("idle", (await kit.SendAsync("game.status", game.Id)).SessionState);
        Assert.True((await kit.SendAsync(new CartridgeRequest(1, "game.saves.configure", game.Id, SaveFolder: saves))).Success);

        var launch = await kit.SendAsync("game.launch", game.Id);
        Assert.Equal(("game_started", "running"), (launch.Code, launch.SessionState));
        Assert.Equal("running", (await kit.SendAsync("game.status", game.Id)).SessionState);
        Assert.Equal("session_already_active", (await kit.SendAsync("game.launch", game.Id)).Code);

        var status = await HostGames.UntilAsync(() => kit.SendAsync("game.status", game.Id), r => r.SessionState == "completed");
        Assert.StartsWith("Fremskridt sikkerhedskopieret", status.Message);
        var current = await kit.SendAsync("game.saves.current", game.Id);
        Assert.True(current.Playtime!.Seconds >= 1);
        Assert.Equal(1, Assert.Single(current.SavedGames!).Branches.Single().Files);
    }

    // Saves: a manual backup becomes a revision; a copy of an earlier revision, once selected,
    // is restored into the game's save folder by Ludusavi.
    [Fact]
    public async Task Saves_are_backed_up_and_restored_through_ludusavi()
    {
        HostGames.InstallLudusavi();
        await using var kit = await KitHost.StartAsync();
        var saves = Directory.CreateDirectory(Path.Combine(_outside, "Saves")).FullName;
        var slot = Path.Combine(saves, "slot.sav");
        var game = HostGames.Add(kit, "exit 0");
        await kit.SendAsync(new CartridgeRequest(1, "game.saves.configure", game.Id, SaveFolder: saves));
        File.WriteAllText(slot, "niveau 1");
        Assert.Equal("save_maintenance_completed", (await kit.SendAsync("game.backup", game.Id)).Code);
        var first = Assert.Single((await kit.SendAsync("game.saves.list", game.Id)).SavedGames!).Branches.Single().Id;
        File.WriteAllText(slot, "niveau 2");
        Assert.True((await kit.SendAsync("game.backup", game.Id)).Success);

        var copy = await kit.SendAsync(new CartridgeRequest(1, "game.saves.copy", game.Id, RevisionId: first, Name: "Tilbage"));
        var run = copy.SavedGames!.Single(choice => choice.Name == "Tilbage").Id;
        Assert.Equal("niveau 2", File.ReadAllText(slot));
        var select = await kit.SendAsync(new CartridgeRequest(1, "game.saves.select", game.Id, PlaythroughId: run));
        Assert.Equal("saves_changed", select.Code);
        Assert.Equal("niveau 1", File.ReadAllText(slot));
        Assert.Equal("invalid_saves_request", (await kit.SendAsync(new CartridgeRequest(1, "game.saves.select", game.Id))).Code);
    }

    // profile.select with a game open: the switch names the open game with a token, the confirmed
    // switch can't shut a game without a window, and the players change only once it has exited.
    [Fact]
    public async Task Profile_switch_waits_for_open_games_and_selects_known_players_only()
    {
        await using var kit = await KitHost.StartAsync();
        var bo = kit.Services.GetRequiredService<CartridgeSettingsBackend>().CreateProfile("Bo");
        var game = HostGames.Add(kit, "sleep 3");
        await kit.SendAsync("game.launch", game.Id);

        var ask = await kit.SendAsync(new CartridgeRequest(1, "profile.select", ProfileId: bo));
        Assert.Equal(("profile_game_running", game.Id), (ask.Code, Assert.Single(ask.RunningGameIds!)));
        Assert.Equal("game_still_running", (await kit.SendAsync(new CartridgeRequest(1, "profile.select", ConfirmationId: ask.ConfirmationId, ProfileId: bo))).Code);
        Assert.NotEqual("Bo", SaveProfile.Active(kit.Root).Name);
        await HostGames.UntilAsync(() => kit.SendAsync("game.status", game.Id), r => r.SessionState == "completed");
        Assert.Equal("profile_selected", (await kit.SendAsync(new CartridgeRequest(1, "profile.select", ProfileId: bo))).Code);
        Assert.Equal("Bo", SaveProfile.Active(kit.Root).Name);

        Assert.Equal("profile_not_found", (await kit.SendAsync(new CartridgeRequest(1, "profile.select", ProfileId: "ukendt"))).Code);
        Assert.Equal("invalid_profile_id", (await kit.SendAsync(new CartridgeRequest(1, "players.select", PlayerProfileIds: [bo, bo]))).Code);
    }

    // archive.scan: ZIP files in the configured archive folder become library games; metadata
    // lookups go to an offline HTTP handler, so the game counts as not yet matched.
    [Fact]
    public async Task Archive_scan_adds_zip_games_to_the_library()
    {
        await using var kit = await KitHost.StartAsync(services: s =>
            s.AddSingleton(new PublicGameMetadataClient(new HttpClient(new OfflineHandler()), _ => { })));
        Assert.Equal("archive_scan_failed", (await kit.SendAsync("archive.scan")).Code);
        var zips = Directory.CreateDirectory(Path.Combine(_outside, "ZIP")).FullName;
        File.WriteAllBytes(Path.Combine(zips, "Lille Eventyr.zip"), [0x50, 0x4b, 5, 6, .. new byte[18]]);
        kit.Services.GetRequiredService<CartridgeSettingsBackend>().Save("archiveFolder", zips);

        var scan = await kit.SendAsync("archive.scan");
        Assert.Equal(("archives_scanned", 0), (scan.Code, scan.ChangedItems));
        Assert.StartsWith("1 spil i ZIP-biblioteket", scan.Message);
        Assert.Contains(kit.Services.GetRequiredService<GameCatalog>().All(), game => game.Name == "Lille Eventyr" && game.CanInstallFromArchive);
    }

    // cartridge.close is two-phase: open games are named with a token; the confirmed close can't
    // shut a game without a window, so Cartridge stays open until the player has closed it.
    [Fact]
    public async Task Closing_cartridge_confirms_open_games_first()
    {
        await using var kit = await KitHost.StartAsync(preview: false);
        var game = HostGames.Add(kit, "sleep 3");
        await kit.SendAsync("game.launch", game.Id);

        var ask = await kit.SendAsync("cartridge.close");
        Assert.Equal(("activity_confirmation_required", game.Id), (ask.Code, Assert.Single(ask.RunningGameIds!)));
        var confirmed = await kit.SendAsync(new CartridgeRequest(1, "cartridge.close", ConfirmationId: ask.ConfirmationId));
        Assert.Equal("game_still_running", confirmed.Code);
        await HostGames.UntilAsync(() => kit.SendAsync("game.status", game.Id), r => r.SessionState == "completed");
        // With nothing open the close passes on to the display service, which finds no Cartridge window.
        Assert.Equal("cartridge_not_running", (await kit.SendAsync("cartridge.close")).Code);
    }

    private sealed class OfflineHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
    }
}

internal static class HostGames
{
    private static readonly Lazy<bool> Ludusavi = new(() =>
    {
        // Without an application binding the host runs Ludusavi from
        // <app folder>/Cartridge/ludusavi/ludusavi.exe (WindowsProgramFiles.Ludusavi); the stand-in
        // built beside the tests is placed there.
        var target = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Cartridge", "ludusavi")).FullName;
        foreach (var (from, to) in new[] { (OperatingSystem.IsWindows() ? "ludusavi.exe" : "ludusavi", "ludusavi.exe"),
            ("ludusavi.dll", "ludusavi.dll"), ("ludusavi.runtimeconfig.json", "ludusavi.runtimeconfig.json"), ("ludusavi.deps.json", "ludusavi.deps.json") })
            File.Copy(Path.Combine(AppContext.BaseDirectory, from), Path.Combine(target, to), true);
        return true;
    });

    public static void InstallLudusavi() => _ = Ludusavi.Value;

    /// <summary>A game whose start file is a shell script named .exe, added to the library as the Kit adds one.</summary>
    public static Game Add(KitHost kit, string script)
    {
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(kit.Root, "Spil", "Mini")).FullName, "mini.exe");
        File.WriteAllText(exe, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return kit.Services.GetRequiredService<GameCatalog>().AddExecutable(exe);
    }

    public static async Task<CartridgeReply> UntilAsync(Func<Task<CartridgeReply>> send, Func<CartridgeReply, bool> done)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            var reply = await send();
            if (done(reply) || DateTime.UtcNow > deadline) return reply;
        }
    }
}
