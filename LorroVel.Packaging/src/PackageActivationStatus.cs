/*
 * Records carry package activation state: an activation's previous and desired registries,
 * original job checkpoints, quiescence and runtime readiness; the chosen active selection; and
 * versioned header and pointer shapes. A disposable lease pairs a selection with an open file
 * stream.
 */
namespace LorroVel.Packaging;

public sealed record PackageRuntimeReadiness(string Id, string Version, string State);

public sealed record PackageActivationStatus(
    string Id,
    string State,
    PackageActiveRegistry? Previous,
    PackageActiveRegistry Desired,
    IReadOnlyList<PackageJobCheckpoint> OriginalJobs,
    PackageQuiescence? Quiescence,
    IReadOnlyList<PackageRuntimeReadiness> Readiness);

public sealed record PackageActiveSelection(
    PackageActiveRegistry Registry,
    PackagePlan Plan,
    IReadOnlyList<InstalledPackage> Installed,
    IReadOnlyList<PackageRuntimeReadiness> Readiness,
    string ActivationState);

public sealed class PackageActiveLease : IDisposable
{
    private FileStream? _lease;
    internal PackageActiveLease(PackageActiveSelection selection, FileStream lease)
    { Selection = selection; _lease = lease; }
    public PackageActiveSelection Selection { get; }
    /// <summary>
    /// Interlocked.Exchange atomically takes the stream and leaves null, so repeated or concurrent
    /// Dispose calls dispose it at most once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _lease, null)?.Dispose();
}

internal sealed record PackageActivationHeader(int FormatVersion, string Id, PackageActiveRegistry? Previous, PackageActiveRegistry Desired, PackageCompatibility Compatibility);
internal sealed record PackageActivationPointer(int FormatVersion, string Id, string HeaderSha256);
