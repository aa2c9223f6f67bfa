/*
 * Defines the records and contracts for remote downloads and local transfers: a TorBox client
 * creates, finds and links remote downloads, and a transfer engine runs transfers keyed by a gid
 * and reports TransferStatus. Default interface methods mean an engine needs only AddAsync, since
 * direct and verified adds fall back to it.
 */
namespace LorroVel;

public sealed record RemoteFile(string Id, string Name, long Bytes, string? Sha256 = null);
public sealed record RemoteDownload(string Id, bool Ready, IReadOnlyList<RemoteFile> Files, string? Hash = null);

/// <summary>
/// Derives from HttpRequestException, so handlers catching HTTP errors also catch rate limiting.
/// </summary>
public sealed class DownloadRateLimitedException : HttpRequestException
{
    public DownloadRateLimitedException()
        : base("TorBox beder om ventetid. Køen prøver igen efter rate-limit-perioden.")
    {
    }
}
public interface ITorBoxClient
{
    bool IsConfigured { get; }
    Task<RemoteDownload> CreateAsync(string source, CancellationToken ct);
    Task<RemoteDownload?> FindAsync(string source, string? id, CancellationToken ct);
    Task<string> LinkAsync(string source, string remoteId, string fileId, CancellationToken ct);
    /// <summary>
    /// The default throws, so ZIP downloads need a client that overrides this.
    /// </summary>
    Task<DirectDownloadFile> ZipAsync(string source, string remoteId, CancellationToken ct) =>
        throw new InvalidOperationException("TorBox-klienten understøtter ikke ZIP-download.");
}
public sealed record TransferStatus(string State, long Bytes, long Speed = 0, string? Error = null, long? TotalBytes = null, string? SourceError = null, bool SourcePermanent = false, TimeSpan? RetryAfter = null);
public interface ITransferEngine : IAsyncDisposable
{
    Task AddAsync(string gid, string url, string destination, string? sha256, CancellationToken ct);
    Task AddDirectAsync(string gid, DirectDownloadFile file, string destination, string? sha256, CancellationToken ct) =>
        AddAsync(gid, file.Url, destination, sha256, ct);
    /// <summary>
    /// The default builds the result only from the file's declared Bytes and Sha256, tagged
    /// "unavailable", with no network call.
    /// </summary>
    Task<TransferSource> InspectSourceAsync(DirectDownloadFile file, CancellationToken ct) =>
        Task.FromResult(new TransferSource(new TransferIdentity(file.Bytes, "unavailable", false, null, file.Sha256), null, null, true));
    /// <summary>
    /// The default ignores the inspected source and passes a null hash onward.
    /// </summary>
    Task AddVerifiedAsync(string gid, DirectDownloadFile file, string destination, TransferSource source, CancellationToken ct) =>
        AddDirectAsync(gid, file, destination, null, ct);
    Task<TransferStatus?> StatusAsync(string gid, CancellationToken ct);
    Task PauseAsync(string gid, CancellationToken ct);
    Task RemoveAsync(string gid, CancellationToken ct);
}
