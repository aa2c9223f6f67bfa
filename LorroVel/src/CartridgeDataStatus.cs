/*
 * Immutable records that together make one snapshot of cartridge data: local root, save queue
 * counts, restart status, transfer summaries, and an optional active transfer and copy progress.
 */
using System.Collections.Generic;

namespace LorroVel;

/// <summary>
/// Holds a transfer's counters and state, without its format version, source, destination or player
/// flag.
/// </summary>
public sealed record CartridgeDataTransferSummary(
    string Id,
    string Kind,
    string State,
    int Files = 0,
    long Bytes = 0,
    int Missing = 0,
    bool CompleteCurrentData = false);

public sealed record CartridgeDataRestartStatus(
    string Id,
    string State,
    CartridgeDataRestart Task);

public sealed record CartridgeDataSnapshot(
    string LocalRoot,
    PlayerSaveQueueCounts Queue,
    CartridgeDataRestartStatus Restart,
    IReadOnlyList<CartridgeDataTransferSummary> Transfers,
    string? ActiveTransfer = null,
    BackupCopyProgress? Progress = null);
