/*
 * Immutable records describe a download job and the files it transfers, with the job optionally
 * holding its file list; being records, they compare by value and can be changed only through
 * copies, such as with expressions.
 */
namespace LorroVel;

/// <summary>
/// Unless set, a new job starts queued with intent running, kind base, null Files rather than an
/// empty list, and zero retries.
/// </summary>
public sealed record DownloadJob(
    string Id,
    string PackageId,
    long PostId,
    string Title,
    string Source,
    string DestinationRoot,
    string State = "queued",
    string Intent = "running",
    string? RemoteId = null,
    bool CreationStarted = false,
    IReadOnlyList<DownloadFile>? Files = null,
    int Priority = 0,
    string? PublishedPath = null,
    string? Message = null,
    string Kind = "base",
    string? GameId = null,
    string? Version = null,
    string Variant = "FitGirl",
    string? RequiredVersion = null,
    string? DestinationPath = null,
    int? ResolutionIndex = null,
    DownloadVerification? Verification = null,
    string TransferFormat = "files",
    bool IsRedownload = false,
    string? PreviousJobId = null,
    bool PackageMissing = false,
    int RetryCount = 0,
    DateTimeOffset? RetryAt = null,
    string? ErrorCode = null);

/// <summary>
/// Progress fields start at zero or false, and both hashes and Identity stay null until supplied.
/// </summary>
public sealed record DownloadFile(
    string Id,
    string Name,
    long ExpectedBytes,
    string Gid,
    long DownloadedBytes = 0,
    long Speed = 0,
    bool Complete = false,
    string? Sha256 = null,
    string? LocalSha256 = null,
    TransferIdentity? Identity = null);
