namespace LorroVel;

/// <summary>
/// The version read for an installed game. Version is normalized (see <see cref="GameVersion.Normalize"/>)
/// or null; Origin names the evidence ("file-details", "version-file", "installed-patch", …) and
/// Problem holds a Danish explanation when the evidence conflicts.
/// </summary>
public sealed record InstalledGameVersion(
    string? Version,
    string? Executable,
    string? ProductName,
    string? FileVersion,
    string? ProductVersion,
    string? Origin,
    string? Problem);
