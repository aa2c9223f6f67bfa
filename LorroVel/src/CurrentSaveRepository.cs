/*
 * Declares immutable value records: one pending current save with its payload, hashes and files; a
 * receipt linking an operation to playthrough and progress identifiers; and player save queue
 * counts.
 */
using System.Text.Json;

namespace LorroVel;

public sealed record PendingCurrentSave(
    int FormatVersion,
    string OperationId,
    string LibraryId,
    string RelativePath,
    string Payload,
    string PayloadHash,
    string? ExpectedRemoteHash,
    string? PreviousLocalOperationId,
    string State,
    CurrentSaveFile[] Files);

public sealed record CurrentSaveReceipt(
    string OperationId,
    string LibraryId,
    string PlaythroughId,
    string PayloadHash,
    string FilesFingerprint,
    string ProgressId);

/// <summary>
/// Capturing defaults to zero, so callers that construct this record with three arguments leave it
/// at 0.
/// </summary>
public sealed record PlayerSaveQueueCounts(int Pending, int Review, int LocalHeads, int Capturing = 0);
