using LorroVel;

namespace Kit.Tests.Host;

[Collection(KitHostCollection.Name)]
public sealed class HostSetupDataTests : IDisposable
{
    private readonly string _outside = Directory.CreateTempSubdirectory("kit-data-").FullName;

    public void Dispose() => Directory.Delete(_outside, true);

    // The wizard reads the setup (starting it on a fresh device) and answers a step against
    // the revision it was shown; a stale revision or a stray field is refused.
    [Fact]
    public async Task Setup_is_read_and_answered_over_the_pipe()
    {
        await using var kit = await KitHost.StartAsync();
        var status = await kit.SendAsync("setup.status");
        Assert.Equal(("setup", CartridgeSetupSteps.Packages), (status.Code, status.Setup!.State.NextStep));
        var revision = status.Setup.State.Revision;

        var answered = await kit.SendAsync(new CartridgeRequest(1, "setup.answer", SetupAnswer: new(CartridgeSetupSteps.Packages, revision, Mode: "later")));
        Assert.Equal(("setup_answered", revision + 1, CartridgeSetupSteps.Games),
            (answered.Code, answered.Setup!.State.Revision, answered.Setup.State.NextStep));
        var stale = await kit.SendAsync(new CartridgeRequest(1, "setup.answer", SetupAnswer: new(CartridgeSetupSteps.Games, revision, Root: _outside)));
        Assert.Equal(("setup_choice_rejected", revision + 1), (stale.Code, stale.Setup!.State.Revision));
        Assert.Equal("invalid_setup_request", (await kit.SendAsync(new CartridgeRequest(1, "setup.status", "spil"))).Code);
    }

    // A ready device backup is published to a folder (USB) and imported on another device,
    // both copies running in the data service's background queue.
    [Fact]
    public async Task Device_backup_is_exported_and_imported_on_another_device()
    {
        string? backupId = null;
        var usb = Directory.CreateDirectory(Path.Combine(_outside, "USB")).FullName;
        await using (var kit = await KitHost.StartAsync(preview: false, prepare: root => backupId = ActiveDeviceBackup(root)))
        {
            Assert.Equal("data_copy_started", (await kit.SendAsync(new CartridgeRequest(1, "data.export", BackupId: backupId, BackupFolder: usb))).Code);
            var export = await Finished(kit);
            Assert.Equal(("export", "complete", true), (export.Kind, export.State, export.CompleteCurrentData));
            Assert.Equal("invalid_data_request", (await kit.SendAsync(new CartridgeRequest(1, "data.export", BackupId: backupId))).Code);
        }
        await using (var other = await KitHost.StartAsync(preview: false))
        {
            var import = await other.SendAsync(new CartridgeRequest(1, "data.import", Source: Path.Combine(usb, "Cartridge-backup-" + backupId)));
            Assert.Equal("data_copy_started", import.Code);
            var imported = await Finished(other);
            Assert.Equal(("import", "complete", true), (imported.Kind, imported.State, imported.CompleteCurrentData));
        }
    }

    private static async Task<CartridgeDataTransferSummary> Finished(KitHost kit)
    {
        var status = await HostGames.UntilAsync(() => kit.SendAsync("data.status"), reply => reply.Data!.ActiveTransfer is null);
        return Assert.Single(status.Data!.Transfers);
    }

    /// <summary>A device with its setup activated and a backup built while no writer runs, as the setup restart leaves it.</summary>
    private string ActiveDeviceBackup(string root)
    {
        Core.BackupTests.Activate(root, Directory.CreateDirectory(Path.Combine(_outside, "Spil")).FullName, Path.Combine(_outside, "Spillerdata"));
        return new CartridgeBackup(root).PrepareAfterWritersStopped(true, true).BackupId;
    }
}
