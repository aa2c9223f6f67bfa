namespace LorroVel;

/// <summary>
/// The app ID found in an emulated-store install and the existing save folders named after it;
/// Ambiguous means more than one ID (or too large a tree) was found, so no folder is trusted.
/// </summary>
public sealed record RepackSaveMatch(string? AppId, IReadOnlyList<string> Folders, bool Ambiguous);

/// <summary>The user folders that repack save roots live under; tests pass their own.</summary>
public sealed record SaveLocationRoots(string Roaming, string Local, string Documents, string PublicDocuments, string ProgramData)
{
    public static SaveLocationRoots Current { get; } = new(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
}
