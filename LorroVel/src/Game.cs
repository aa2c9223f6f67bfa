namespace LorroVel;

/// <summary>
/// One row of the games table of <see cref="GameCatalog"/>. The positional order follows the
/// SELECT column order; the init properties come from game_titles, launch_arguments and the
/// archive index.
/// </summary>
public sealed record Game(
    string Id,
    string Name,
    string Provider,
    string ProviderId,
    string InstallPath,
    string LaunchReference,
    bool Installed,
    DateTimeOffset? LastPlayedUtc,
    string SaveStatus,
    bool? Owned = null,
    string? OwnershipSource = null,
    DateTimeOffset? OwnershipCheckedUtc = null,
    DateTimeOffset? InstallationCheckedUtc = null,
    string InstallState = "idle",
    DateTimeOffset? InstallRequestedUtc = null)
{
    /// <summary>
    /// JSON string array, as stored in launch_arguments; "[]" matches the column default, so a
    /// game built without it still deserializes.
    /// </summary>
    public string LaunchArguments { get; init; } = "[]";
    public string? UserTitle { get; init; }
    public string? SourceTitle { get; init; }
    public string? SortName { get; init; }
    /// <summary>True when a legacy archive entry is aliased to this game.</summary>
    public bool HasArchive { get; init; }
    /// <summary>"downloaded" or "missing" from the archive index; null when the game has no package.</summary>
    public string? PackageState { get; init; }

    /// <summary>Installed, and the registered start file is still on disk.</summary>
    public bool IsInstalled => Installed && File.Exists(LaunchReference);

    /// <summary>
    /// The game's package files are in the ZIP library: an available package, or a linked archive
    /// that the index does not report as missing.
    /// </summary>
    public bool CanInstallFromArchive => PackageState == "downloaded" || HasArchive && PackageState != "missing";
}
