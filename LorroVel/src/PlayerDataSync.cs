/*
 * Moves a player's local save progress through an outbox to the shared player-data files, and
 * keeps the index's local view in step. CaptureAsync queues a new operation and projects it
 * locally. SyncAsync later publishes queued operations as a current save or as a conflict, then
 * acknowledges them from the stored receipt. PrepareLocal seeds the outbox from the shared copy,
 * and ResolveConflictAsync splits a conflicted playthrough. The publishing and acknowledging paths
 * run under _gate and captures run under their own gate. Projections that depend on which
 * operation is the outbox head run under _projectionGate, so a superseded head cannot overwrite a
 * newer one.
 */
using System.Text.Json;

namespace LorroVel;

public sealed class PlayerDataSync(PlayerDataFiles files, PlayerSaveOutbox outbox)
{
    /// <summary>
    /// Serializes PrepareLocalAsync, ResolveConflictAsync, SyncAsync and
    /// ResolveAcknowledgementAsync. SemaphoreSlim is not reentrant, so code already holding it must
    /// call PrepareLocal rather than PrepareLocalAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Serializes captures only, so a capture can run while a sync holds _gate.
    /// </summary>
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    /// <summary>
    /// Held while checking that an operation is still the outbox head and projecting it, so the
    /// check and the index write act as one step.
    /// </summary>
    private readonly object _projectionGate = new();
    public PlayerDataFiles Files { get; } = files;
    public PlayerSaveOutbox Outbox { get; } = outbox;
    /// <summary>
    /// Every operation reads this first and throws when the index has no library selected.
    /// </summary>
    private string Library => Files.Index.State().LibraryId ?? throw new InvalidOperationException("Spillerdata skal vælges først.");

    public async Task<PendingCurrentSave> CaptureAsync(PlayerDataDocument basis, PlayerPlaythroughDocument run, IReadOnlyList<PlayerSaveInput> sources, CancellationToken ct = default)
    {
        await _captureGate.WaitAsync(ct);
        try
        {
            var basisPlaythrough = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(basis.Json);
            var library = Library;
            // The basis must describe the same playthrough, owner and game as the run. Neither the
            // playthrough nor its owning profile or group may be tombstoned.
            if (basisPlaythrough.Id != run.Id || basisPlaythrough.OwnerId != run.OwnerId || basisPlaythrough.GameId != run.GameId || Files.Index.Tombstones().Any(p => p.Id == run.Id && p.Kind == "playthrough" || (p.Id == run.OwnerId && p.Kind is "profile" or "group")))
            {
                throw new InvalidOperationException("Fremskridtene kræver samme kendte ejer, spil og gennemspilning.");
            }
            var previous = Outbox.Current(library, run.Id);
            // While an earlier operation is unresolved, the new one inherits that operation's
            // expected hash; otherwise the basis hash is the expectation. For example, with op1
            // still queued and expecting A, the next capture also expects A, whatever the basis
            // hash is.
            var expected = previous is { State: "queued" or "publishing" or "needs_review" } ? previous.ExpectedRemoteHash : basis.Sha256;
            var pending = await Outbox.CaptureAsync(library, basis.RelativePath, run, sources, expected, previous?.OperationId, ct).ConfigureAwait(false);
            // A PrepareLocal running under _gate can make another operation the head after the
            // outbox call returns. Only a head that is still current is projected, and it is
            // projected with no remote state.
            lock (_projectionGate) if (Outbox.Current(library, run.Id)?.OperationId == pending.OperationId) Files.Index.ProjectLocal(pending, null);
            Outbox.PruneSuperseded();
            return pending;
        }
        finally
        {
            _captureGate.Release();
        }
    }

    /// <summary>
    /// Rebuilds the receipt that a successful publication of this operation yields, identifying the
    /// local progress by the payload's first progress entry. SyncAsync compares stored receipts
    /// against it by value.
    /// </summary>
    private static CurrentSaveReceipt Receipt(PendingCurrentSave pending)
    {
        var document = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(pending.Payload);
        return new CurrentSaveReceipt(pending.OperationId, pending.LibraryId, document.Id, pending.PayloadHash, PlayerSaveOutbox.FilesFingerprint(pending.Files), document.Progress[0].Id);
    }

    /// <summary>
    /// Takes the projection lock for callers outside RebuildPendingViews, which already holds it
    /// when it calls ProjectCurrent.
    /// </summary>
    private void Project(PendingCurrentSave pending)
    {
        lock (_projectionGate) ProjectCurrent(pending);
    }

    /// <summary>
    /// Works out what the index shows for an unresolved operation. A tombstone removes the local
    /// projection; a shared copy that already holds this progress is shown as is; a moved copy with
    /// other progress gives a conflict view; otherwise the local payload is shown alone. Callers
    /// must hold _projectionGate.
    /// </summary>
    private void ProjectCurrent(PendingCurrentSave pending)
    {
        var local = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(pending.Payload);
        if (Files.Index.Tombstones().Any(p => p.Kind == "playthrough" && p.Id == local.Id || (p.Kind is "profile" or "group") && p.Id == local.OwnerId))
        {
            Files.Index.RemoveLocal(pending.LibraryId, local.Id, pending.OperationId);
            return;
        }
        // A superseded local operation must not overwrite an either-order conflict already projected by the newer operation.
        if (Outbox.Current(pending.LibraryId, local.Id)?.OperationId != pending.OperationId) return;
        var remote = Files.Index.Find("playthrough", local.Id);
        PlayerPlaythroughDocument? remoteState = null;
        // Only a shared copy that moved away from the expected hash can change the view; a missing
        // or unchanged copy leaves remoteState null.
        if (remote is not null && remote.Sha256 != pending.ExpectedRemoteHash)
        {
            var remotePlaythrough = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(remote.Json);
            // Same-player/same-device recovery is keyed to the two content hashes: an interrupted
            // verification stays recoverable, but a later write from that named device is separate.
            if (remotePlaythrough.OwnerId == local.OwnerId && remotePlaythrough.GameId == local.GameId && remotePlaythrough.Progress.Any(p => p.Id == local.Progress[0].Id && PlayerSaveOutbox.FilesFingerprint(p.Files) == PlayerSaveOutbox.FilesFingerprint(pending.Files))) remoteState = remotePlaythrough;
            else if (remotePlaythrough.OwnerId == local.OwnerId && remotePlaythrough.GameId == local.GameId && !remotePlaythrough.Progress.Any(p => p.Id == local.Progress[0].Id) && remotePlaythrough.Progress.Length < 32)
            {
                // Shared progress without this progress id becomes a conflict view: the local
                // entry is appended and every entry is moved to its conflict path, so two shared
                // entries give three. With 32 or more shared entries, or another owner or game, no
                // remote state is used.
                remoteState = remotePlaythrough with
                {
                    State = "conflict",
                    Progress = [.. remotePlaythrough.Progress.Append(local.Progress[0]).Select(p => p with { SavePath = PlayerDataFiles.ConflictPath(p.Id) })]
                };
            }
        }
        Files.Index.ProjectLocal(pending, remoteState);
    }

    public async Task<PendingCurrentSave> PrepareLocalAsync(string runId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { return await PrepareLocal(runId, ct).ConfigureAwait(false); } finally { _gate.Release(); }
    }

    /// <summary>
    /// Makes the outbox hold the shared current copy of a playthrough. The shared files are
    /// captured, and the capture is verified and acknowledged rather than written again.
    /// </summary>
    private async Task<PendingCurrentSave> PrepareLocal(string runId, CancellationToken ct)
    {
        var library = Library;
        var snapshot = Files.Scan(null);
        if (snapshot.LibraryId != library || snapshot.Tombstones.Entries.Any(p => p.Kind == "playthrough" && p.Id == runId)) throw new InvalidOperationException("Gennemspilningen er slettet eller tilhører andre spillerdata.");
        // Single throws when the scan holds no playthrough document with this id, or holds more
        // than one.
        var remote = snapshot.Documents.Single(p => p.Kind == "playthrough" && p.Id == runId);
        var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(remote.Json);
        // A playthrough in conflict cannot be prepared; ResolveConflictAsync publishes a current
        // state first and then calls this.
        if (run.State != "current") throw new SaveConflictException();
        var current = Outbox.Current(library, runId);
        if (current is { State: "queued" or "publishing" or "needs_review" }) throw new InvalidOperationException("Lokale udestående fremskridt skal afklares før klargøring fra en anden kopi.");
        // A head that already holds the shared first progress with the same files is reused after
        // its payload is verified, so no second copy is captured.
        if (current is not null && PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(current.Payload).Progress[0].Id == run.Progress[0].Id && PlayerSaveOutbox.FilesFingerprint(current.Files) == PlayerSaveOutbox.FilesFingerprint(run.Progress[0].Files))
        {
            Outbox.VerifyPayload(current);
            return current;
        }
        var progressId = run.Progress[0].Id;
        // The shared files become the payload, with the scanned document hash as the expected
        // remote hash and the previous head's id passed along.
        var pending = await Outbox.CaptureAsync(library, remote.RelativePath, run, Files.ProgressSources(remote, progressId), remote.Sha256, current?.OperationId, ct).ConfigureAwait(false);
        Outbox.BeginPublication(pending.OperationId, library);
        try
        {
            // Nothing is written here. VerifyPublished returns null when it cannot confirm the
            // capture against the shared copy, and null becomes an IOException, which the catch
            // marks uncertain.
            var receipt = Files.VerifyPublished(pending) ?? throw new IOException("Kilden blev ændret under klargøringen.");
            Acknowledge(pending, receipt);
            Outbox.PruneSuperseded();
            // Returns the outbox head after acknowledgement rather than the pending value captured
            // above.
            return Outbox.Current(library, runId)!;
        }
        catch
        {
            Outbox.MarkUncertain(pending.OperationId, library);
            throw;
        }
    }

    /// <summary>
    /// Keeps the chosen progress entry as the playthrough's current save and moves every other
    /// entry into a separate current playthrough, then prepares the local copy. The separate
    /// playthroughs are written before the conflicted document, so a failure partway leaves the
    /// conflict in place for another attempt.
    /// </summary>
    public async Task ResolveConflictAsync(string runId, string progressId, string ownerId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var library = Library;
            var snapshot = Files.Scan(null);
            if (snapshot.LibraryId != library || snapshot.Tombstones.Entries.Any(p => p.Kind == "playthrough" && p.Id == runId)) throw new InvalidOperationException("Gennemspilningen er slettet eller tilhører andre spillerdata.");
            var document = snapshot.Documents.Single(p => p.Kind == "playthrough" && p.Id == runId);
            var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(document.Json);
            if (run.OwnerId != ownerId || run.State != "conflict" || !run.Progress.Any(p => p.Id == progressId)) throw new InvalidOperationException("Vælg kendte fremskridt for denne spiller.");
            var local = Outbox.Current(library, runId);
            if (local is { State: "queued" or "publishing" or "needs_review" }) throw new InvalidOperationException("De lokale udestående fremskridt skal afklares før konfliktvalget.");
            foreach (var other in run.Progress.Where(p => p.Id != progressId))
            {
                // The id depends only on the run id and the other progress id, so a retry finds
                // the playthrough it created before. The NUL separator keeps run "ab" with
                // progress "c" apart from run "a" with progress "bc".
                var derivedId = "split:" + PlayerDataFormat.Hash($"{run.Id}\0{other.Id}")[..32];
                var derivedName = $"{run.Name} · {other.Device}";
                if (derivedName.Length > 60) derivedName = derivedName[..60].TrimEnd();
                var separate = run with { Id = derivedId, Name = derivedName, State = "current", Progress = [other with { SavePath = "Saves" }], LastPublishedProgressId = null };
                // Cutting twice drops the file name and the playthrough's own folder, so
                // "a/b/Run/gennemspilning.json" gives "a/b" and the separate playthrough becomes a
                // sibling folder.
                var sourceDirectory = document.RelativePath[..document.RelativePath.LastIndexOf('/')];
                sourceDirectory = sourceDirectory[..sourceDirectory.LastIndexOf('/')];
                var separatePath = $"{sourceDirectory}/{PlayerDataFormat.Named(derivedName, derivedId)}/gennemspilning.json";
                // Rescanned on each pass because an earlier pass may have published a new
                // document.
                var currentSnapshot = Files.Scan(null);
                if (currentSnapshot.Tombstones.Entries.Any(p => p.Kind == "playthrough" && p.Id == derivedId)) throw new InvalidOperationException("Et tidligere separat forløb er slettet. Konflikten er bevaret til gennemgang.");
                var separateDocument = currentSnapshot.Documents.SingleOrDefault(p => p.Kind == "playthrough" && p.Id == derivedId);
                // A missing separate playthrough is published with a null expected hash. An
                // existing one must still be a current, unchanged copy of this progress for the
                // same owner and game, or the whole resolution stops.
                if (separateDocument is null) await Files.PublishCurrentAsync(separatePath, separate, Files.ProgressSources(document, other.Id), null, ct).ConfigureAwait(false);
                else
                {
                    var current = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(separateDocument.Json);
                    if (current.State != "current" || current.OwnerId != ownerId || current.GameId != run.GameId || current.Progress[0].Id != other.Id || PlayerSaveOutbox.FilesFingerprint(current.Progress[0].Files) != PlayerSaveOutbox.FilesFingerprint(other.Files)) throw new IOException("Det separate forløb er ændret. Både forløbet og konflikten er bevaret.");
                    Files.ProgressSources(separateDocument, other.Id);
                }
            }
            var chosen = run.Progress.Single(p => p.Id == progressId);
            var resolved = run with { State = "current", Progress = [chosen with { SavePath = "Saves" }], LastPublishedProgressId = null };
            // The scanned hash of the conflicted document is passed as the expected hash for the
            // rewrite.
            await Files.PublishCurrentAsync(document.RelativePath, resolved, Files.ProgressSources(document, chosen.Id), document.Sha256, ct).ConfigureAwait(false);
            // Calls PrepareLocal, not PrepareLocalAsync, because _gate is already held here.
            await PrepareLocal(runId, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reprojects every outbox head. Acknowledged heads are marked synchronized and lose their
    /// local projection, while unresolved heads are projected again. This method does not take
    /// _gate; SyncAsync and ResolveAcknowledgementAsync call it while holding _gate.
    /// </summary>
    public void RebuildPendingViews()
    {
        var library = Library;
        foreach (var pending in Outbox.Heads(library))
        {
            // A queued operation can be superseded while its old head is still being read. Rebuilding a
            // missing progress entry in that interval would reintroduce a value the user has just cleared.
            lock (_projectionGate)
            {
                var id = PlayerDataFormat.Parse(pending.RelativePath, pending.Payload).Id;
                if (Outbox.Current(library, id)?.OperationId != pending.OperationId) continue;
                if (pending.State == "acknowledged")
                {
                    Files.Index.MarkSynchronized(Receipt(pending));
                    Files.Index.RemoveLocal(library, id, pending.OperationId);
                }
                else if (pending.State is "queued" or "publishing" or "needs_review") ProjectCurrent(pending);
            }
        }
    }

    public async Task SyncAsync(CancellationToken ct = default)
    {
        // Only one publisher may negotiate expected hashes. Concurrent UI sync requests must not race.
        await _gate.WaitAsync(ct);
        try
        {
            var library = Library;
            // When Reconcile returns false nothing is published and only the local views are
            // refreshed.
            if (!Files.Reconcile())
            {
                RebuildPendingViews();
                return;
            }
            foreach (var pending in Outbox.Pending(library))
            {
                ct.ThrowIfCancellationRequested();
                var run = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(pending.Payload);
                // An operation whose publication already began is not written again here. It is
                // acknowledged only if a receipt was stored; otherwise it waits.
                if (pending.State is "publishing" or "needs_review")
                {
                    var receipt = Files.ReadReceipt(pending.OperationId, library);
                    if (receipt is not null) Acknowledge(pending, receipt);
                    continue;
                }
                if (pending.State != "queued") continue;
                // Only the newest operation for a playthrough is published; superseded ones are
                // skipped.
                if (Outbox.Current(library, run.Id)?.OperationId != pending.OperationId) continue;
                var snapshot = Files.Scan(null);
                if (snapshot.LibraryId != library) throw new InvalidDataException("Placeringen tilhører andre spillerdata. Ingen saves er publiceret.");
                // A tombstoned playthrough or owner, or an owner with no profile or group
                // document, sends the operation to review instead of publishing it.
                if (snapshot.Tombstones.Entries.Any(p => p.Kind == "playthrough" && p.Id == run.Id || (p.Kind is "profile" or "group") && p.Id == run.OwnerId) || snapshot.Documents.All(p => !(p.Kind is "profile" or "group") || p.Id != run.OwnerId))
                {
                    Outbox.RequireReview(pending.OperationId, library);
                    Project(pending with { State = "needs_review" });
                    continue;
                }
                var remote = snapshot.Documents.SingleOrDefault(p => p.Kind == "playthrough" && p.Id == run.Id);
                var expected = pending.ExpectedRemoteHash;
                if (remote is not null && remote.Sha256 != expected)
                {
                    // The expectation is rebased when the previous operation's stored receipt
                    // equals the one rebuilt from it, and the shared document is current and holds
                    // that operation's progress and files. The shared hash then becomes the
                    // expected one, and the shared name and game name are kept. For example, op1
                    // expected A and published B; op2 also expected A and now expects B.
                    var previous = Outbox.Previous(pending);
                    if (previous is not null && Files.ReadReceipt(previous.OperationId, library) == Receipt(previous))
                    {
                        var remoteRun = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(remote.Json);
                        var previousRun = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(previous.Payload);
                        if (remoteRun.State == "current" && remoteRun.OwnerId == run.OwnerId && remoteRun.GameId == run.GameId && remoteRun.Progress[0].Id == previousRun.Progress[0].Id && PlayerSaveOutbox.FilesFingerprint(remoteRun.Progress[0].Files) == PlayerSaveOutbox.FilesFingerprint(previous.Files))
                        {
                            expected = remote.Sha256;
                            run = run with { Name = remoteRun.Name, GameName = remoteRun.GameName };
                        }
                    }
                }
                List<PlayerProgressInput>? conflict = null;
                // Any remaining mismatch needs review when the shared copy is missing, belongs to
                // another owner or game, or already holds this progress id. Otherwise every shared
                // progress entry plus this one is published as a conflict under the shared
                // document's metadata.
                if (remote?.Sha256 != expected)
                {
                    if (remote is null) { Outbox.RequireReview(pending.OperationId, library); Project(pending with { State = "needs_review" }); continue; }
                    var remoteRun = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(remote.Json);
                    if (remoteRun.OwnerId != run.OwnerId || remoteRun.GameId != run.GameId || remoteRun.Progress.Any(p => p.Id == run.Progress[0].Id)) { Outbox.RequireReview(pending.OperationId, library); Project(pending with { State = "needs_review" }); continue; }
                    conflict = [.. remoteRun.Progress.Select(p => new PlayerProgressInput(p, Files.ProgressSources(remote, p.Id)))]; run = remoteRun;
                }
                // The payload check throws before BeginPublication and outside the catch below, so
                // a failure here does not mark the operation uncertain.
                Outbox.VerifyPayload(pending);
                var sources = pending.Files.Select(p => new PlayerSaveInput(p.Path, PlaythroughLibrary.SafeChild(Outbox.PayloadRoot(pending.OperationId), p.Path))).ToArray();
                var expectedReceipt = Receipt(pending);
                // The catch marks the operation uncertain, projects it for review and rethrows.
                // This ends the sync and leaves later operations for the next run.
                Outbox.BeginPublication(pending.OperationId, library);
                try
                {
                    if (conflict is null) await Files.PublishCurrentAsync(remote?.RelativePath ?? pending.RelativePath, run, sources, expected, ct, expectedReceipt).ConfigureAwait(false);
                    else
                    {
                        conflict.Add(new PlayerProgressInput(PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(pending.Payload).Progress[0], sources));
                        await Files.PublishConflictAsync(remote!.RelativePath, run, conflict, remote.Sha256, ct, expectedReceipt).ConfigureAwait(false);
                    }
                    // Acknowledges with the receipt read back from storage, not with
                    // expectedReceipt; a missing receipt counts as a failed publication.
                    Acknowledge(pending, Files.ReadReceipt(pending.OperationId, library) ?? throw new IOException("Publiceringens kvittering mangler."));
                }
                catch
                {
                    Outbox.MarkUncertain(pending.OperationId, library);
                    Project(pending with { State = "needs_review" });
                    throw;
                }
            }
            // Views are rebuilt after the loop so every head reflects the acknowledgements made
            // above.
            RebuildPendingViews();
            Outbox.PruneSuperseded();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The outbox records the receipt first. Then the index is marked synchronized and the local
    /// projection owned by this operation is removed.
    /// </summary>
    private void Acknowledge(PendingCurrentSave pending, CurrentSaveReceipt receipt)
    {
        Outbox.Acknowledge(receipt);
        Files.Index.MarkSynchronized(receipt);
        Files.Index.RemoveLocal(pending.LibraryId, receipt.PlaythroughId, pending.OperationId);
    }

    /// <summary>
    /// Explicitly accepts a point-of-failure publication once independent verification agrees.
    /// This never fabricates a receipt and preserves the local head when copies still differ.
    /// </summary>
    public async Task<bool> ResolveAcknowledgementAsync(string operationId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var library = Library;
            // Single throws when the operation is not among the library's pending operations.
            var pending = Outbox.Pending(library).Single(p => p.OperationId == operationId);
            if (pending.State is not ("publishing" or "needs_review")) throw new InvalidOperationException("Vælg en ukendt publicering til gennemgang.");
            // A stored receipt is preferred, and the published copy is verified only when none
            // exists. A null result returns false and leaves the operation and its local head as
            // they were.
            var receipt = Files.ReadReceipt(operationId, library) ?? Files.VerifyPublished(pending);
            if (receipt is null) return false;
            Acknowledge(pending, receipt);
            RebuildPendingViews();
            Outbox.PruneSuperseded();
            return true;
        }
        finally { _gate.Release(); }
    }
}
