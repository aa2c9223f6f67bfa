/*
 * Accepts import, export and resume requests, checks their preconditions under a lock, records
 * each in the transfer journal and hands it to one background loop that performs the copy. The
 * `_active` id allows at most one copy to be scheduled or running at a time. Callers get an
 * immediate reply with a status snapshot instead of waiting for the copy. The loop marks the
 * journal entry finished, successful or not, and clears the active state. `StartAsync` and
 * `StopAsync` switch whether new work is accepted.
 */
using System.ComponentModel;
using System.Threading.Channels;
using LorroVel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QualeZo.Windows;

/// <summary>
/// Runs cartridge-to-computer backups off the interactive TV request. A small private
/// queue records intent in the same transfer journal as the copied files, so a shutdown
/// never claims success early and the exact restore can continue after restart.
/// </summary>
public sealed class CartridgeDataService(
    CartridgeSetup setup,
    ILogger<CartridgeDataService> logger
) : BackgroundService
{
    /// <summary>
    /// Capacity one is enough because `Schedule` refuses work while `_active` is set, so a failed
    /// `TryWrite` is treated as a fault.
    /// </summary>
    private readonly Channel<Work> _work = Channel.CreateBounded<Work>(1);
    /// <summary>
    /// Guards writes to `_accepting`, `_active` and `_progress`; `Busy` and `Status` read `_active`
    /// and `_progress` without it.
    /// </summary>
    private readonly object _schedule = new();
    private string? _active;
    private BackupCopyProgress? _progress;
    private bool _accepting;

    /// <summary>Deterministic test seam around the committed copy publish points.</summary>
    internal Action<string>? Boundary { get; set; }

    /// <summary>
    /// A new journal accessor is built on each use from the current device root.
    /// </summary>
    private CartridgeDataTransfers Transfers => new(setup.DeviceRoot);
    public bool Busy => Volatile.Read(ref _active) is not null;
    public bool Available { get { lock (_schedule) return _accepting; } }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Acceptance is switched on before the base start runs `ExecuteAsync`; queued work waits
        // in the channel until the loop reads it.
        lock (_schedule) _accepting = true;
        return base.StartAsync(cancellationToken);
    }

    /// <summary>Returns the device-authored summary.</summary>
    public CartridgeDataSnapshot Status()
    {
        var restart = new CartridgeSetupRestart(setup).Read();
        var root = setup.DeviceRoot;
        var outboxCounts = PlayerSaveOutbox.ReadCounts(setup.DeviceRoot);
        var dataRestart = restart?.DataTask;
        return new CartridgeDataSnapshot(
            root,
            outboxCounts,
            dataRestart is null
                ? null
                : new CartridgeDataRestartStatus(restart!.Id, restart.State, dataRestart),
            [.. Transfers.Recent().Select(static p => new CartridgeDataTransferSummary(p.Id, p.Kind, p.State, p.Files, p.Bytes, p.Missing, p.CompleteCurrentData))],
            Volatile.Read(ref _active),
            Volatile.Read(ref _progress)
        );
    }

    /// <summary>Copies a formatted cartridge into this computer's data store.</summary>
    public CartridgeReply BeginImport(string source, bool alphaIncludePlayers = false)
    {
        source = CartridgeFolderValidation.Normalize(source);
        // Including players is rejected with an `ArgumentException` unless this installation is an
        // alpha build.
        if (alphaIncludePlayers && !RalnodorInstallation.Current.IsAlpha)
            throw new ArgumentException("alpha_copy_only");
        return Schedule(
            () => Transfers.Plan(Guid.NewGuid().ToString("N"), "import", source, null, alphaIncludePlayers),
            resume: false);
    }

    /// <summary>Publishes the exact ready library export to the selected folder.</summary>
    public CartridgeReply BeginExport(string id, string destination)
    {
        destination = CartridgeFolderValidation.Normalize(destination);
        // A backup that is not "ready" gets a review reply instead of an exception, and nothing is
        // queued.
        if (new CartridgeBackup(setup.DeviceRoot).Status(id).State != "ready")
            return Unavailable("data_review_required",
                "Læs den tidligere backupstatus, og vælg eventuelt Genoptag.");
        return Schedule(
            () => Transfers.Plan(id, "export", null, destination, false), resume: false);
    }

    /// <summary>Continues an incomplete copy, or finishes a just-committed publish after restart.</summary>
    public CartridgeReply Resume(string id)
    {
        var old = Transfers.Read(id);
        // A completed transfer replies with success and queues nothing.
        if (old.State == "complete")
            return Reply(true, "data_transfer_complete", "Kopien er allerede færdig.", Status());
        var backup = new CartridgeBackup(setup.DeviceRoot);
        if (old.Kind == "export")
        {
            var state = backup.Status(id).State;
            // "publishing" and "published" are allowed so a publish that was committed before a
            // restart can be finished.
            if (state is not ("ready" or "publishing" or "published")) throw Review();
        }
        else backup.ImportStatus(id);
        // Resume reuses the existing journal record, so it keeps the same id instead of planning a
        // new one.
        return Schedule(() => old, resume: true);
    }

    private CartridgeReply Schedule(Func<CartridgeDataTransfer> prepare, bool resume)
    {
        lock (_schedule)
        {
            if (!_accepting) return Unavailable("data_copy_unavailable", "Kopiering er ikke tilgængelig i denne session.");
            if (_active is not null)
                return Unavailable("data_copy_busy",
                    "Vent på den igangværende kopi. Dens filer og fremdrift bevares.");
            // A pending setup restart throws, which the caller sees as an `IOException`.
            if (CartridgeSetup.RestartPending(setup.DeviceRoot)) throw Review();
            // Planning and `Begin` run only after every check has passed; if either throws,
            // `_active` stays null.
            var transfer = prepare();
            Transfers.Begin(transfer.Id, resume);
            _active = transfer.Id;
            _progress = null;
            // On failure the journal entry is closed as unsuccessful and the slot is released
            // before the error is raised.
            if (!_work.Writer.TryWrite(new Work(transfer.Id, resume)))
            {
                Transfers.Finish(transfer.Id, false);
                _active = null;
                throw Review();
            }
            return Reply(true, "data_copy_started", "Kopien kontrolleres og overføres i baggrunden.", Status());
        }
    }

    private static CartridgeReply Unavailable(string code, string message) =>
        Reply(false, code, message, null);

    private static CartridgeReply Reply(bool ok, string code, string message, CartridgeDataSnapshot? data) =>
        new(ok, code, message, Data: data);

    private sealed record Work(string Id, bool Resume);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Work items are handled one after another; `Task.Run` keeps the synchronous copy off
            // the loop.
            await foreach (var work in _work.Reader.ReadAllAsync(stoppingToken))
            {
                // An expected exception only marks the entry failed. Any other exception leaves
                // the loop, clears acceptance in the outer finally and faults the service.
                try { await Task.Run(() => Copy(work, stoppingToken)); }
                catch (Exception ex) when (Expected(ex))
                {
                    try { Transfers.Finish(work.Id, false); }
                    catch (Exception cex) when (Expected(cex))
                    { logger.LogWarning("Data copy journal remains unresolved: {Type}", cex.GetType().Name); }
                    logger.LogWarning("Data copy requires review: {Type}", ex.GetType().Name);
                }
                finally { lock (_schedule) { _active = null; _progress = null; } }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally { lock (_schedule) _accepting = false; }
    }

    private void Copy(Work work, CancellationToken ct)
    {
        // Progress is published with `Volatile.Write` and no lock, because `Status` may read it at
        // any time.
        void Progress(BackupCopyProgress progress) => Volatile.Write(ref _progress, progress);

        var transfer = Transfers.Read(work.Id);
        var backup = new CartridgeBackup(setup.DeviceRoot);
        Boundary?.Invoke("data_copy_started");
        if (transfer.Kind == "export")
        {
            backup.Publish(transfer.Id, transfer.Destination!, work.Resume, ct, Progress);
            Boundary?.Invoke("data_copy_complete");
            // The entry is marked successful only after the publish returns, using the manifest
            // recorded for that export.
            Transfers.Finish(transfer.Id, true, manifest: backup.Status(transfer.Id).Manifest);
        }
        else
        {
            // A resumed import whose status is "verified" calls `VerifiedRestore` and copies
            // nothing. Any other resumed import continues the restore. A new import starts copying
            // from the source folder.
            var stage = work.Resume
                ? backup.ImportStatus(transfer.Id).State == "verified" ? backup.VerifiedRestore(transfer.Id)
                    : backup.ContinueRestore(transfer.Id, ct, Progress)
                : backup.BeginLocalRestore(transfer.Source!, transfer.Id, ct, Progress);
            // On alpha builds the fork result replaces the stage, so its manifest and root are
            // journaled.
            if (RalnodorInstallation.Current.IsAlpha)
                stage = backup.ForkForAlpha(transfer.Id, transfer.AlphaIncludePlayers);
            Boundary?.Invoke("data_copy_complete");
            Transfers.Finish(transfer.Id, true, manifest: stage.Manifest, destination: stage.Root);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Acceptance stops before cancellation, so no new work can be queued while the loop shuts
        // down.
        lock (_schedule) _accepting = false;
        await base.StopAsync(cancellationToken);
    }

    private static IOException Review() => new(
        "En tidligere kopi eller genstart skal afklares. Alle filer og journaler er bevaret.");

    /// <summary>
    /// Used by `ExecuteAsync` to decide which copy failures are journaled. Cancellation is
    /// included, so a stopped copy is recorded as failed.
    /// </summary>
    internal static bool Expected(Exception ex) => ex is IOException or InvalidDataException
        or UnauthorizedAccessException or InvalidOperationException or ArgumentException or OperationCanceledException
        or System.Text.Json.JsonException or SqliteException or Win32Exception;
}
