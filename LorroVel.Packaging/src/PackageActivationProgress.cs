/*
 * Positional record holding activation progress: format version, header hash, state, optional
 * quiescence, job checkpoints and readiness.
 */
namespace LorroVel.Packaging;

internal sealed record PackageActivationProgress(
    int FormatVersion,
    string HeaderSha256,
    string State,
    PackageQuiescence? Quiescence,
    IReadOnlyList<PackageJobCheckpoint> OriginalJobs,
    IReadOnlyList<PackageRuntimeReadiness> Readiness);
