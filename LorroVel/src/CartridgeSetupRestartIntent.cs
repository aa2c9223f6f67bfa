/*
 * Immutable setup-restart record holding the parent process id and start time, the executable with
 * its SHA-256, and optional child-process, data-task and package-activation details.
 */
namespace LorroVel;

public sealed record CartridgeSetupRestartIntent(
    int FormatVersion,
    string Id,
    string DeviceId,
    long SetupRevision,
    string State,
    int ParentId,
    long ParentStartedUtcTicks,
    string Executable,
    string ExecutableSha256,
    int? ChildId = null,
    long? ChildStartedUtcTicks = null,
    CartridgeDataRestart? DataTask = null,
    string? PackageActivationId = null,
    bool ProgramOnly = false);
