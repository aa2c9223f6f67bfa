/*
 * Declares one immutable reply record with a required success flag and code, followed by optional
 * payload members that each default to null, so a caller sets only the ones that apply.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace LorroVel;

/// <summary>
/// Callers pass Success and Code positionally and any payload by name; for example, new
/// CartridgeReply(false, code, Message: text) leaves every other member null. The property-targeted
/// JsonIgnore attributes mean that when System.Text.Json serializes a reply, the last eight members
/// are left out entirely while they are null. The earlier nullable members follow whatever
/// serializer options are in use, and by default those write them as explicit nulls. Because this
/// is a positional record, changing the order of parameters changes the meaning of any positional
/// construction or deconstruction.
/// </summary>
public sealed record CartridgeReply(
    bool Success,
    string Code,
    string? Message = null,
    string? SessionState = null,
    IReadOnlyList<BackupVersion>? Versions = null,
    string? ConfirmationId = null,
    int? ChangedItems = null,
    IReadOnlyList<DisplayChoice>? Displays = null,
    IReadOnlyList<KitButtonChoice>? KitButtons = null,
    bool? DesktopEnabled = null,
    IReadOnlyList<TelevisionChoice>? Televisions = null,
    IReadOnlyList<string>? RunningGameIds = null,
    JsonElement? Installation = null,
    IReadOnlyList<MetadataCandidate>? Candidates = null,
    IReadOnlyList<SavedGameChoice>? SavedGames = null,
    IReadOnlyList<GameArtworkCandidate>? Artwork = null,
    IReadOnlyList<ArtworkPageChoice>? ArtworkPages = null,
    PlaytimeSummary? Playtime = null,
    IReadOnlyList<StoreEntry>? StoreEntries = null,
    StoreEntry? StoreEntry = null,
    IReadOnlyList<DownloadJob>? Downloads = null,
    DownloadSettings? DownloadSettings = null,
    bool? TorBoxConfigured = null,
    JsonElement? Patches = null,
    JsonElement? UpdatePlan = null,
    JsonElement? PatchRun = null,
    GameSource? GameSource = null,
    JsonElement? GameUpdate = null,
    DownloadQueueSummary? DownloadQueue = null,
    StoreBrowseOptions? StoreOptions = null,
    int? StoreTotal = null,
    IReadOnlyList<StoreEntry>? StoreFeatured = null,
    IReadOnlyList<StoreRanking>? StoreRankings = null,
    string? DownloadSource = null,
    JsonElement? DownloadInstallations = null,
    IReadOnlyList<LibraryPackageVersion>? LibraryVersions = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<CartridgeProfile>? Profiles = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<PlayerGroupDocument>? PlayerGroups = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PlayerSettingsDocument? PlayerSettings = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PlayerDataState? PlayerData = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<ModuleReadiness>? Modules = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CartridgeSetupSnapshot? Setup = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CartridgeDataSnapshot? Data = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CartridgeHubStatus? Hub = null
);
