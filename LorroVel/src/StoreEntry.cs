namespace LorroVel;

/// <summary>
/// One catalog entry in the canonical store.
/// </summary>
public sealed record StoreEntry(
    long Id,
    string Title,
    string Url,
    DateTimeOffset ModifiedUtc,
    string? Description = null,
    string? Version = null,
    string Variant = "FitGirl",
    string[]? Sources = null,
    string[]? Genres = null,
    string? Language = null,
    long? Bytes = null,
    string? CoverUrl = null,
    DateTimeOffset? PublishedUtc = null,
    bool Hypervisor = false,
    int DetailSchema = 0,
    bool NotGame = false,
    DateOnly? ReleaseDate = null,
    int? ReleaseSourceId = null,
    string? CanonicalTitle = null,
    GameInformation? Information = null,
    string? LibraryGameId = null,
    bool LibraryInstalled = false,
    string? DisplayTitle = null,
    string? RetainedGameId = null,
    bool PreviouslyDownloaded = false,
    MetadataIdentity? ReleaseSource = null);

/// <summary>
/// Explicit cartridge-to-release link. <see cref="Variant"/> distinguishes the release
/// provider.
/// </summary>
public sealed record GameSource(
    string GameId,
    long PostId,
    string Url,
    string? InstalledVersion = null,
    string Variant = "FitGirl",
    bool AutoDownload = false,
    string? VersionOrigin = null,
    string? BaselineInfoHash = null,
    DateTimeOffset? BaselineCapturedUtc = null,
    string? DeclaredVersion = null,
    string? DeclaredVersionOrigin = null);
