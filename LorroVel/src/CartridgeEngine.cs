/*
 * Immutable records describing a saved playthrough revision, including its parent ids and its
 * progress and archive file entries, and a saved-game choice that carries its branches and
 * play-time totals.
 */
namespace LorroVel;

public sealed record ProgressFile(string Path, string Source, string Hash, long Length);
public sealed record ArchiveFile(string Path, string Hash, long Length);
/// <summary>
/// Record equality compares the Parents, Progress, Files and Players arrays by reference, not by
/// contents; Players defaults to null.
/// </summary>
public sealed record PlaythroughRevision(
    int Format,
    string Id,
    string[] Parents,
    string ProfileId,
    string ProfileName,
    string GameKey,
    string GameName,
    string PlaythroughId,
    string Name,
    string DeviceId,
    string DeviceName,
    DateTimeOffset CreatedUtc,
    ProgressFile[] Progress,
    string ManifestGame,
    string BackupId,
    ArchiveFile[] Files,
    CartridgeProfile[]? Players = null);

/// <summary>
/// LastPlayedUtc and SyncState default to null and both play-time counts default to zero.
/// </summary>
public sealed record SavedGameChoice(
    string Id,
    string Name,
    string ProfileId,
    string ProfileName,
    bool Selected,
    IReadOnlyList<ProgressChoice> Branches,
    DateTimeOffset? LastPlayedUtc = null,
    long PlayedSeconds = 0,
    long TotalPlayedSeconds = 0,
    string? SyncState = null);
