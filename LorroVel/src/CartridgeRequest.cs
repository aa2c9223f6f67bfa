/*
 * Defines an immutable request in which only the version number and the operation string are
 * required, and every other field is optional, so a caller sets only the fields its operation
 * reads. Unset fields take their declared defaults: null for the references and nullable values,
 * false for the flags, zero for the setup profile offset and one for the page.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroVel;

/// <summary>
/// As a positional record, it has value equality over all its parameters, and a with expression
/// copies a request while changing only the named fields. The two list parameters compare through
/// their own Equals, which for arrays and List&lt;string&gt; is reference equality.
/// </summary>
public sealed record CartridgeRequest(
    int Version,
    string Operation,
    string? GameId = null,
    string? BackupId = null,
    string? ConfirmationId = null,
    string? ButtonId = null,
    bool? DesktopEnabled = null,
    string? ApiKey = null,
    string? SaveFolder = null,
    GameInstallationOptions? Installation = null,
    string? Search = null,
    int? MetadataId = null,
    int Page = 1,
    string? BackupFolder = null,
    string? PlaythroughId = null,
    string? RevisionId = null,
    string? Name = null,
    string? ProfileId = null,
    bool RefreshArtwork = false,
    string? ArtworkSource = null,
    string? ArtworkPage = null,
    IReadOnlyList<string>? PlayerProfileIds = null,
    string? SaveOwnerId = null,
    long? StoreId = null,
    string? JobId = null,
    string? Source = null,
    IReadOnlyList<string>? Links = null,
    DownloadSettings? Downloads = null,
    bool UseSourceTitle = false,
    string? ArchivePassword = null,
    bool? AutoDownload = null,
    string? StoreGenre = null,
    string? StoreLanguage = null,
    int? StoreYear = null,
    string? StoreSort = null,
    string? StorePeriod = null,
    BrowserDownload? DirectDownload = null,
    int? HostResolutionIndex = null,
    string? MetadataSource = null,
    CartridgeSetupAnswer? SetupAnswer = null,
    long? SetupRevision = null,
    string? FolderId = null,
    int SetupProfileOffset = 0,
    CartridgeDataRestart? DataTask = null,
    bool AlphaIncludePlayers = false);
