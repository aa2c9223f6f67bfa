namespace LorroVel;

/// <summary>User-selected library folder without altering the fixed install/data roots.</summary>
public sealed record ArchiveLibrarySettings(string? SourceFolder = null)
{
    /// <summary>
    /// Fixed install root; the selected source folder never changes it.
    /// </summary>
    public const string InstallRoot = @"C:\Games";
}
