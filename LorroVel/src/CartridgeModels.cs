namespace LorroVel;

/// <summary>File check of a legacy install root (or selected install lists).</summary>
public sealed record LegacyInstallationFileCheck(string Coverage, int Files, long Bytes, string[] Lists, DateTimeOffset CheckedUtc);

/// <summary>Install-time parameters for a game installation.</summary>
public sealed record GameInstallationOptions(string Destination, string Language = "english", string? Executable = null, string? Components = null, string? Tasks = null, bool AntivirusException = false, bool OptionalContent = true);
