/*
 * Immutable positional records carry backup data between steps: asset and archive references,
 * music bookmarks, restore preparation and staging results, and import status.
 */
namespace LorroVel;

public sealed record BackupAssetReference(string GameId, string Kind, string Name, string RelativePath);

public sealed record BackupArchiveReference(
    string GameId,
    string FileName,
    long Bytes,
    DateTime ModifiedUtc,
    string PackageId,
    string PackageVersion,
    string PackageVariant);

/// <summary>
/// Callers that omit RequiresMediaRelocation get true, which marks the bookmark for relocation.
/// </summary>
public sealed record BackupMusicBookmark(
    string OwnerId,
    string GameId,
    string TrackRelativePath,
    double Position,
    double Duration,
    bool RequiresMediaRelocation = true);

/// <summary>
/// Record equality compares Missing by array reference, not by its elements.
/// </summary>
public sealed record BackupRestorePreparation(
    string ImportId,
    string State,
    string RuntimeRoot,
    string LibraryId,
    int PendingOperations,
    int LocalHeads,
    BackupMissing[] Missing);

public sealed record BackupRestoreStage(
    string ImportId,
    string Root,
    CartridgeBackupManifest Manifest);

public sealed record BackupImportStatus(string ImportId, string State, string Destination);
