namespace LorroVel;

/// <summary>
/// Backup, version listing and restore of one game's saves. Every save back-end (Ludusavi, the
/// per-profile archives, the playthrough library and the player-data saves) implements it.
/// </summary>
public interface ICartridgeSaves
{
    Task<SaveResult> BackupAsync(Game game, CancellationToken ct = default);
    Task<IReadOnlyList<BackupVersion>> ListVersionsAsync(Game game, CancellationToken ct = default);
    Task<RestorePlan> PlanRestoreAsync(Game game, string backupId, CancellationToken ct = default);
    Task<SaveResult> RestoreAsync(string manifestGame, string backupId, CancellationToken ct = default);
}

/// <summary>Finds where a game keeps its saves.</summary>
public interface ICartridgeSaveDiscovery
{
    Task<SaveDiscovery> DiscoverAsync(Game game, CancellationToken ct);
}

/// <summary>Chooses a game's save folder; a null folder returns the game to automatic search.</summary>
public interface ICartridgeSaveConfiguration
{
    Task<SaveResult> ConfigureAsync(Game game, string? folder, CancellationToken ct);
}

/// <summary>Saves kept apart per player profile, with the swap of live files between profiles.</summary>
public interface ICartridgeSaveProfiles
{
    CartridgeProfile CurrentProfile { get; }
    IDisposable ForProfile(CartridgeProfile profile);
    bool CanResume(Game game);
    Task PrepareAsync(Game game, CancellationToken ct);
    Task RecoverAsync(Game game, CancellationToken ct);
}

/// <summary>Named playthroughs on top of the profiled saves; the host registers one of these.</summary>
public interface ICartridgePlaythroughs : ICartridgeSaves, ICartridgeSaveProfiles
{
    SaveBackupStatus Status { get; }
    SavedGameChoice? CurrentSavedGame(Game game);
    IReadOnlyList<SavedGameChoice> List(Game game);
    Task CreateAsync(Game game, string name, string? copyFrom, CancellationToken ct);
    Task SelectAsync(Game game, string run, CancellationToken ct);
    Task RenameAsync(Game game, string run, string name, CancellationToken ct);
    Task ResolveAsync(Game game, string choice, CancellationToken ct);
    Task ImportLegacyAsync(Game game, CancellationToken ct);
    Task SyncAsync(CancellationToken ct);
    Task<string?> DownloadAsync(Game game, CancellationToken ct);
}

/// <summary>Json carries the tool's own JSON answer where there is one.</summary>
public sealed record SaveResult(bool Success, string Status, string? ManifestGame = null, string? Json = null);

/// <summary>Paths are save files or registry keys; Folders are the folders the game saves into.</summary>
public sealed record SaveDiscovery(bool Known, string Status, IReadOnlyList<string> Paths, IReadOnlyList<string>? Folders = null);

public sealed record RestorePlan(bool Success, string Status, string? ManifestGame, int ChangedItems);

/// <summary>
/// Progress was continued on more than one device; the player has to choose. It is an
/// InvalidOperationException, so the save calls that report failures as results report it too.
/// </summary>
public sealed class SaveConflictException() : InvalidOperationException(
    "Der er spillet videre på flere enheder. Åbn Gemte spil og vælg, hvilke fremskridt du vil fortsætte.");

/// <summary>Progress kept in the Windows registry cannot be carried as portable save files.</summary>
public sealed class UnsupportedRegistrySaveException() : NotSupportedException(
    "Spillets fremskridt ligger i Windows-registreringsdatabasen og kan ikke flyttes som savefiler.");
