/*
 * Declares the private record types that CartridgeBackup's restore code keeps its data in; they
 * hold values only and have no behavior.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed partial class CartridgeBackup
{
    /// <summary>
    /// JsonType and Filter default to null when a spec gives only a name and column list.
    /// </summary>
    private sealed record TableSpec(string Name, string Columns, string? JsonType = null, string? Filter = null);

    /// <summary>
    /// VideoId and Videos both default to null.
    /// </summary>
    private sealed record TrailerChoice(string GameId, string? VideoId = null, GameVideo[]? Videos = null);

    private sealed record MusicBookmark(string GameId, string TrackPath, double Position, double Duration);

    /// <summary>
    /// Carries counts of pending operations and local heads beside the BackupMissing entries;
    /// InventoryHash defaults to null.
    /// </summary>
    private sealed record PrepareRestoreIntent(
        int FormatVersion,
        string ImportId,
        string BackupId,
        string LibraryId,
        string ManifestHash,
        string State,
        int PendingOperations,
        int LocalHeads,
        BackupMissing[] Missing,
        string? InventoryHash = null);

    /// <summary>
    /// Unless given, SharingActivation is "unpaired" and Purpose is "isolated_restore_review".
    /// </summary>
    private sealed record RestoredRuntimeOwner(
        int FormatVersion,
        string ImportId,
        string BackupId,
        string LibraryId,
        string SharingActivation = "unpaired",
        string Purpose = "isolated_restore_review");
}
