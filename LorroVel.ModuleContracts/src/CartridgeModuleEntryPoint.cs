/*
 * Defines the shared data records and the package lifecycle contract for cartridge modules: the
 * process and environment a module runs in, readiness results, job checkpoints and update-check
 * results.
 */
namespace LorroVel.ModuleContracts;

public enum CartridgeModuleProcess
{
    Host,
    Shell,
    Worker
}

public sealed record CartridgeModuleEnvironment(
    CartridgeModuleProcess Process,
    string DataRoot,
    bool Preview);

public enum CartridgeModuleReadiness
{
    Ready,
    SetupRequired,
    Unavailable
}

/// <summary>
/// DetailCode defaults to null, so a status can be built from the readiness state alone.
/// </summary>
public sealed record CartridgeModuleStatus(
    CartridgeModuleReadiness State,
    string? DetailCode = null);

public sealed record CartridgeJobCheckpoint(
    string Kind,
    string Id,
    string State,
    bool ManuallyPaused,
    string? ContentSha256);

public sealed record CartridgePackageUpdate(
    bool Available,
    string? Version,
    string? Message,
    bool RequiresInstaller);

public interface ICartridgePackageLifecycle
{
    Task<string?> PrepareSelectionAsync(int features, IReadOnlyList<CartridgeJobCheckpoint> jobs, CancellationToken ct);

    void CancelPrepared(string id);

    void BeginStop(string id);

    Task PublishStoppedAsync(
        string id,
        IReadOnlyList<CartridgeJobCheckpoint> jobs,
        string dataSha256,
        CancellationToken ct);

    void BeginRestart(string id);

    /// <summary>
    /// An implementer that does not override this inherits the default body, which throws
    /// NotSupportedException, so callers must handle that case.
    /// </summary>
    Task<CartridgePackageUpdate> CheckForUpdatesAsync(CancellationToken ct)
        => throw new NotSupportedException();

    /// <summary>
    /// This also throws NotSupportedException unless an implementer overrides it.
    /// </summary>
    Task<string?> PrepareUpdateAsync(IReadOnlyList<CartridgeJobCheckpoint> jobs, CancellationToken ct)
        => throw new NotSupportedException();
}
