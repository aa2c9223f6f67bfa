namespace LorroVel;

/// <summary>A record of a completed setup handoff.</summary>
public sealed record InstallationReceipt(
    string GameId,
    string Destination,
    string Executable,
    string Uninstaller,
    string ArchivePath,
    DateTimeOffset InstalledUtc,
    bool AntivirusExceptionOwned = false,
    string[]? InstalledFiles = null,
    string? VerificationManifest = null,
    string? SetupHash = null,
    bool VerificationCompleted = true,
    string? MaintenanceWarning = null,
    GameContentManifest? Content = null,
    bool SetupCompleted = false,
    string? PackageVersion = null,
    string? PackageVariant = null,
    IReadOnlyList<InstalledVersionFile>? VersionProof = null,
    bool DirectPatchCompleted = false,
    string? PackageId = null,
    PackageVersionEvidence? VersionEvidence = null,
    bool CheckInstalledFiles = false,
    LegacyInstallationFileCheck? FileCheck = null,
    IReadOnlyList<InstalledVersionFile>? CopiedFileProof = null);

/// <summary>One installed file recorded with its size, modification time and hash.</summary>
public sealed record InstalledVersionFile(string Name, long Bytes, DateTime ModifiedUtc, string Sha256, bool Preserved = false);
