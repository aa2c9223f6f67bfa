/*
 * Runs the device backup flow end to end, plus the cases where a backup must be refused. Activate
 * takes a fresh device through every setup step and activates it, and CaptureSaveAsync puts one
 * save into its local outbox. The first test prepares a backup, publishes it to a folder and
 * verifies it, then imports, prepares and activates it on a second device. The second test writes
 * rows straight into the device's store database so that preparing fails. It also edits one byte
 * of a published copy so that the copy is rejected.
 */
using LorroVel;
using Microsoft.Data.Sqlite;

namespace Kit.Tests.Core;

public sealed class BackupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty temporary root,
    /// and nothing carries over from one test to the next.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("kit-backup-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// CreateDirectory also succeeds when the folder already exists, so asking twice for the same
    /// parts gives back the same full path.
    /// </summary>
    private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

    /// <summary>A started device whose setup is activated: player data bound, profile "Anna" selected.</summary>
    private string ActiveDevice() => Activate(Dir("Kit", "Cartridge"), Dir("Spil"), Path.Combine(_root, "Spillerdata"));

    /// <summary>The setup answered (downloads later, no features) and activated as the setup restart leaves it.</summary>
    internal static string Activate(string device, string games, string players)
    {
        var setup = new CartridgeSetup(device);
        var state = setup.Start();
        // Each answer passes the revision of the state returned by the previous step, so the steps
        // must run in this order and each one must use the latest state.
        state = setup.Answer(new(CartridgeSetupSteps.Packages, state.Revision, Mode: "later"));
        state = setup.Answer(new(CartridgeSetupSteps.Games, state.Revision, Root: games));
        state = setup.Answer(new(CartridgeSetupSteps.Players, state.Revision, Root: players));
        state = setup.Answer(new(CartridgeSetupSteps.Profile, state.Revision, Name: "Anna"));
        state = setup.Answer(new(CartridgeSetupSteps.Features, state.Revision, Features: []));
        // Activation is requested against the final revision and only then carried out, with
        // writers already treated as stopped.
        setup.RequestActivation(state.Revision);
        setup.ActivateAfterWritersStopped(true);
        // The host opens the bound player data at start-up, which builds the local index.
        PlayerDataBinding.Open(device, true);
        return device;
    }

    /// <summary>Anna's current save of one game captured into the device's local outbox.</summary>
    private async Task CaptureSaveAsync(string device)
    {
        var ludusavi = new LudusaviClient(SavesTests.Ludusavi, device, new ProcessCommandRunner(), Path.Combine(device, "save-discovery-preview"), 255, false);
        // The same save tool client fills both client slots, and the sync wraps the player data
        // opened for the device together with that device's outbox.
        var saves = new CurrentPlayerSaves(device, new PlayerDataSync(PlayerDataBinding.Open(device, true)!, new PlayerSaveOutbox(device)), ludusavi, ludusavi);
        var game = new Game("game-1", "Testspil", "manual", "game-1", Dir("Games", "game-1"), "", true, null, "Ukendt");
        File.WriteAllText(Path.Combine(Dir("Saves"), "slot1.sav"), "første");
        // The game has to be configured to the save folder before BackupAsync has a folder to
        // capture.
        Assert.True((await saves.ConfigureAsync(game, Path.Combine(_root, "Saves"), default)).Success);
        Assert.True((await saves.BackupAsync(game)).Success);
    }

    // A backup of a device with a captured save is built and verified, published to a USB folder, imported on a new device,
    // prepared as an isolated runtime and activated there.
    [Fact]
    public async Task Backup_is_built_published_and_restored_on_another_device()
    {
        var device = ActiveDevice();
        await CaptureSaveAsync(device);
        var backup = new CartridgeBackup(device);
        var manifest = backup.PrepareAfterWritersStopped(true, true);
        Assert.Equal(("ready", true), (backup.Status(manifest.BackupId).State, manifest.CompleteCurrentData));
        // Manifest paths are relative and use forward slashes, so the profile folder and the
        // captured save are matched by prefix and suffix.
        Assert.Contains(manifest.Files, p => p.Path.StartsWith("Spillerdata/Profiler/", StringComparison.Ordinal));
        Assert.Contains(manifest.Files, p => p.Path.EndsWith("/slot1.sav", StringComparison.Ordinal));

        var copy = backup.Publish(manifest.BackupId, Dir("USB"));
        Assert.Equal("published", backup.Status(manifest.BackupId).State);
        Assert.Equal(manifest.BackupId, CartridgeBackup.Verify(copy).BackupId);

        var other = Dir("Ny", "Cartridge");
        // The second device is only started, not activated, which is the state the import starts
        // from.
        new CartridgeSetup(other).Start();
        var restore = new CartridgeBackup(other);
        var importId = Guid.NewGuid().ToString("N");
        restore.BeginLocalRestore(copy, importId);
        Assert.Equal("verified", restore.ImportStatus(importId).State);
        var prepared = restore.PrepareRestoredRuntimeAfterWritersStopped(importId, true);
        Assert.Equal(("prepared", manifest.LibraryId), (prepared.State, prepared.LibraryId));

        var activation = restore.ActivateRestoreAfterWritersStopped(importId, Dir("Gendannet"), true);
        Assert.Equal("active", activation.State);
        // After activation the runtime location records the import id, and the bound player data
        // index holds exactly the restored profile.
        Assert.Equal(importId, CartridgeRuntimeData.Location(other)!.ImportId);
        var index = new PlayerDataIndex(PlayerDataBinding.IndexPath(other, PlayerDataBinding.Location(other)!), false);
        Assert.Equal("Anna", Assert.Single(index.Profiles()).Name);
        // A second run after completion changes nothing.
        Assert.Equal("active", restore.ActivateRestoreAfterWritersStopped(importId, Path.Combine(_root, "Gendannet"), true).State);
    }

    // Refusals: metadata carrying a credential-like property or a private link never reaches a
    // backup, and a copy changed after publishing is refused by verification and by import.
    [Fact]
    public void Backup_refuses_credentials_and_tampered_copies()
    {
        var device = ActiveDevice();
        // Count is read only to open the store catalog, so that store.sqlite exists before the raw
        // insert below writes into it.
        _ = new StoreCatalog(device).Count;
        void State(string data)
        {
            // Pooling is off so the connection really closes on dispose, and the temporary root
            // can then be deleted.
            using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(device, "store.sqlite"), Pooling = false }.ToString());
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "INSERT OR REPLACE INTO state(id,data) VALUES('hypervisor-urls',$data)";
            command.Parameters.AddWithValue("$data", data);
            command.ExecuteNonQuery();
        }
        var backup = new CartridgeBackup(device);
        // One case uses a credential-like property name and the other a link with a token in its
        // query; each pairs the data with a fragment expected in the error message.
        foreach (var (data, reason) in new[] { ("""{"session_cookie":"x"}""", "Credentials"), ("""["https://example.invalid/list?token=abc"]""", "adgangsoplysninger") })
        {
            State(data);
            var id = Guid.NewGuid().ToString("N");
            // A fixed id is passed so that the status of the refused backup can still be looked up
            // after the throw.
            Assert.Contains(reason, Assert.Throws<InvalidDataException>(() => backup.PrepareAfterWritersStopped(true, true, id)).Message);
            Assert.Equal("needs_review", backup.Status(id).State);
        }

        State("""["https://example.invalid/list"]""");
        var manifest = backup.PrepareAfterWritersStopped(true, true);
        var copy = backup.Publish(manifest.BackupId, Dir("USB"));
        var profile = Path.Combine(copy, manifest.Files.First(p => p.Path.EndsWith("/profil.json", StringComparison.Ordinal)).Path);
        // Appending one space changes the file's content after publishing, which is enough for
        // both verification and import to throw.
        File.AppendAllText(profile, " ");
        Assert.Throws<IOException>(() => CartridgeBackup.Verify(copy));
        Assert.Throws<IOException>(() => new CartridgeBackup(Dir("Ny", "Cartridge")).BeginLocalRestore(copy, Guid.NewGuid().ToString("N")));
    }
}
