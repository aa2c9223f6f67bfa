using System.Text.Json;
using LorroVel;

namespace Kit.Tests.Core;

public sealed class SavesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("kit-saves-").FullName;
    private static readonly CartridgeProfile Anna = new("anna", "Anna");

    // The Ludusavi stand-in (stubs/ludusavi) is built beside the tests through its project reference.
    internal static readonly string Ludusavi = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ludusavi.exe" : "ludusavi");

    public void Dispose() => Directory.Delete(_root, true);

    private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

    private Game NewGame(string id = "game-1") =>
        new(id, "Testspil", "manual", id, Dir("Games", id), "", true, null, "Ukendt");

    /// <summary>A save folder with one save file, the game configured to it on that device.</summary>
    private async Task<string> ConfigureAsync(ICartridgeSaveConfiguration saves, Game game, string folderName, string? content = "første")
    {
        var folder = Dir(folderName);
        if (content is not null) File.WriteAllText(Path.Combine(folder, "slot1.sav"), content);
        Assert.True((await saves.ConfigureAsync(game, folder, default)).Success);
        return Path.Combine(folder, "slot1.sav");
    }

    private ProfiledCartridgeSaves Profiled(string device) => new(device,
        archive => new LudusaviClient(Ludusavi, device, new ProcessCommandRunner(), archive, 255, false),
        new SaveBackupTransfer(device), () => Anna);

    // A profile's backup goes into its own archive through Ludusavi and is restored from a version token.
    [Fact]
    public async Task Profiled_saves_back_up_and_restore_the_save_folder()
    {
        var device = Dir("device");
        var saves = Profiled(device);
        var game = NewGame();
        var save = await ConfigureAsync(saves, game, "Saves");

        Assert.True((await saves.BackupAsync(game)).Success);
        File.WriteAllText(save, "ændret");
        var version = Assert.Single(await saves.ListVersionsAsync(game));
        using (saves.ForProfile(new CartridgeProfile("bo", "Bo")))
            await Assert.ThrowsAsync<ArgumentException>(() => saves.PlanRestoreAsync(game, version.Id));
        var plan = await saves.PlanRestoreAsync(game, version.Id);
        Assert.Equal((true, 1), (plan.Success, plan.ChangedItems));
        Assert.True((await saves.RestoreAsync(plan.ManifestGame!, version.Id)).Success);
        Assert.Equal("første", File.ReadAllText(save));
    }

    // A playthrough is captured as a revision, another playthrough empties the folder, and selecting
    // the first again restores its files through Ludusavi's portable restore.
    [Fact]
    public async Task Playthroughs_capture_switch_and_restore_the_save_folder()
    {
        var device = Dir("device");
        var saves = new PlaythroughSaves(device,
            archive => new LudusaviClient(Ludusavi, device, new ProcessCommandRunner(), archive, 1, true),
            Profiled(device), new PlaythroughLibrary(device, "Testmaskine"), () => Anna);
        var game = NewGame();
        var save = await ConfigureAsync(saves, game, "Saves");

        Assert.True((await saves.BackupAsync(game)).Success);
        var first = Assert.Single(saves.List(game));
        await saves.CreateAsync(game, "Anden", null, default);
        var second = saves.List(game).Single(p => p.Id != first.Id);
        await saves.SelectAsync(game, second.Id, default);
        Assert.False(File.Exists(save));
        await saves.SelectAsync(game, first.Id, default);
        Assert.Equal("første", File.ReadAllText(save));
        Assert.Equal(first.Id, saves.CurrentSavedGame(game)!.Id);

        // A damaged backup settings file fails one synchronization and does not block the next.
        var settings = Path.Combine(device, "save-backup-settings.json");
        File.WriteAllText(settings, "{");
        await Assert.ThrowsAnyAsync<JsonException>(() => saves.SynchronizeAsync(default));
        File.Delete(settings);
        await saves.SynchronizeAsync(default).WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>A device bound to the shared player data, as the host opens it at start-up.</summary>
    private (PlayerDataFiles Files, PlayerDataSync Sync, CurrentPlayerSaves Saves) Device(string name, string libraryId, string shared)
    {
        var device = Dir(name);
        var location = new PlayerDataLocation(1, libraryId, shared, PlayerDataBinding.IndexName(libraryId));
        File.WriteAllText(PlayerDataBinding.LocationPath(device), PlayerDataFormat.Serialize(location));
        var files = PlayerDataBinding.Open(device, true)!;
        var sync = new PlayerDataSync(files, new PlayerSaveOutbox(device));
        var ludusavi = new LudusaviClient(Ludusavi, device, new ProcessCommandRunner(), Path.Combine(device, "save-discovery-preview"), 255, false);
        return (files, sync, new CurrentPlayerSaves(device, sync, ludusavi, ludusavi));
    }

    private (string Shared, string LibraryId) SharedPlayerData()
    {
        var shared = Dir("Spillerdata");
        var seed = new PlayerDataFiles(shared, new PlayerDataIndex(Path.Combine(Dir("seed"), "index.sqlite")));
        seed.Initialize("Familien");
        var profiles = new PlayerDataProfiles(seed);
        profiles.SelectPlayers([profiles.Create("Anna").Id]);
        return (shared, seed.Scan().LibraryId);
    }

    // Current saves are captured into the local outbox and a previewed earlier progress is
    // restored into the live folder.
    [Fact]
    public async Task Current_player_saves_back_up_and_restore_the_save_folder()
    {
        var (shared, library) = SharedPlayerData();
        var (_, _, saves) = Device("device", library, shared);
        var game = NewGame();
        var save = await ConfigureAsync(saves, game, "Saves");

        Assert.True((await saves.BackupAsync(game)).Success);
        var version = Assert.Single(await saves.ListVersionsAsync(game));
        File.WriteAllText(save, "ændret");
        var plan = await saves.PlanRestoreAsync(game, version.Id);
        Assert.True(plan.Success, plan.Status);
        Assert.True((await saves.RestoreAsync(game.Id, version.Id)).Success);
        Assert.Equal("første", File.ReadAllText(save));
    }

    // One device's capture is queued, published to the shared folder with a receipt and
    // acknowledged; the other device indexes it and prepares it into its own save folder.
    [Fact]
    public async Task Player_data_syncs_current_saves_between_two_devices()
    {
        var (shared, library) = SharedPlayerData();
        var a = Device("device-a", library, shared);
        var b = Device("device-b", library, shared);
        var game = NewGame();
        await ConfigureAsync(a.Saves, game, "Saves-a");
        var bSave = await ConfigureAsync(b.Saves, game, "Saves-b", content: null);

        Assert.True((await a.Saves.BackupAsync(game)).Success);
        var queued = Assert.Single(a.Sync.Outbox.Pending(library));
        Assert.Equal("local_pending", Assert.Single(a.Saves.List(game)).SyncState);
        await a.Sync.SyncAsync();
        Assert.Empty(a.Sync.Outbox.Pending(library));
        Assert.NotNull(a.Files.ReadReceipt(queued.OperationId, library));
        Assert.Equal("synchronized", Assert.Single(a.Saves.List(game)).SyncState);

        await b.Sync.SyncAsync();
        Assert.Equal("Anna", Assert.Single(b.Saves.List(game)).ProfileName);
        await b.Saves.PrepareAsync(game, default);
        Assert.Equal("første", File.ReadAllText(bSave));
    }

    // Rules: a write based on an old hash is refused, and a document gone from the folder in two
    // scans of the same folder state becomes a deletion in the index.
    [Fact]
    public void Player_data_refuses_stale_writes_and_tombstones_confirmed_deletions()
    {
        var (shared, library) = SharedPlayerData();
        var files = new PlayerDataFiles(shared, new PlayerDataIndex(Path.Combine(Dir("device"), "index.sqlite")));
        Assert.True(files.Reconcile());
        var profile = files.Index.Documents("profile").Single();
        var renamed = PlayerDataFormat.Serialize(PlayerDataFormat.Deserialize<PlayerProfileDocument>(profile.Json) with { Name = "Anne" });
        var written = files.Write(profile.RelativePath, renamed, profile.Sha256);
        Assert.Throws<IOException>(() => files.Write(profile.RelativePath, renamed, profile.Sha256));
        Assert.Equal("Anne", files.Index.Profiles().Single().Name);

        var settings = files.Index.Documents("settings").Single();
        File.Delete(files.Child(settings.RelativePath));
        Assert.True(files.Reconcile());
        Assert.NotNull(files.Index.Find("settings", settings.Id));
        Assert.True(files.Reconcile());
        Assert.Null(files.Index.Find("settings", settings.Id));
        Assert.Equal(written.Sha256, files.Index.Find("profile", profile.Id)!.Sha256);
        Assert.Equal(library, files.Index.State().LibraryId);
    }

    // A profile backup is staged, copied into the chosen backup folder, and after the local
    // archive is lost the newest copy is downloaded back and restored as a version of its own.
    [Fact]
    public async Task Save_backups_are_copied_to_the_backup_folder_and_downloaded_back()
    {
        var device = Dir("device");
        new SaveBackupSettingsStore(device).Save(Dir("Backupmappe"));
        var saves = Profiled(device);
        var game = NewGame();
        var save = await ConfigureAsync(saves, game, "Saves");
        Assert.True((await saves.BackupAsync(game)).Success);
        var transfer = new SaveBackupTransfer(device);
        Assert.Equal(1, transfer.Status().Pending);
        await transfer.CopyPendingAsync(default);
        Assert.Equal((0, "Dine backups er også gemt i den valgte mappe."), (transfer.Status().Pending, transfer.Status().Message));

        Directory.Delete(Path.Combine(device, "profile-saves"), true);
        File.WriteAllText(save, "ændret");
        Assert.StartsWith("Backupkopier hentet", await saves.DownloadAsync(game, default));
        var copy = Assert.Single(await saves.ListVersionsAsync(game));
        Assert.Equal("Backupkopi · Anna", copy.Label);
        var plan = await saves.PlanRestoreAsync(game, copy.Id);
        Assert.True((await saves.RestoreAsync(plan.ManifestGame!, copy.Id)).Success);
        Assert.Equal("første", File.ReadAllText(save));
    }
}
