namespace LorroVel;

/// <summary>
/// Rules for the folders a user chooses (download, game and player-data folders, backup and
/// import locations): one canonical spelling, and no folder inside another that must stay apart.
/// </summary>
public static class CartridgeFolderValidation
{
    private const int MaximumPathLength = 4096;

    /// <summary>
    /// Returns the full path without a trailing separator (a drive root keeps its own). The path
    /// must be fully qualified and must not use the \\?\ or \\.\ device forms or control
    /// characters.
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > MaximumPathLength || path.Any(char.IsControl)
            || !Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)
            || path.StartsWith("//?/", StringComparison.Ordinal) || path.StartsWith("//./", StringComparison.Ordinal))
            throw new ArgumentException("Vælg en fuld mappesti på denne pc, en ekstern disk eller et netværksdrev.");
        var full = Path.GetFullPath(path);
        var trimmed = Path.TrimEndingDirectorySeparator(full);
        // TrimEndingDirectorySeparator keeps the separator of a root ("C:\", "/"), so a root stays
        // a valid path.
        return trimmed.Length == 0 ? full : trimmed;
    }

    /// <summary>True when the two folders are the same or one lies inside the other.</summary>
    public static bool Overlaps(string a, string b) =>
        SaveBackupSettingsStore.Overlaps(Normalize(a), Normalize(b));

    /// <summary>
    /// Checks by path that no chosen folder lies in or around the device root, and that the
    /// player-data folder shares no tree with the other chosen folders. Folders without a root
    /// (unselected or later) are skipped.
    /// </summary>
    public static void Separate(IReadOnlyList<CartridgeFolderChoice> folders, string deviceRoot)
    {
        var chosen = Chosen(folders);
        var device = Normalize(deviceRoot);
        foreach (var (id, root) in chosen)
            if (Overlaps(root, device))
                throw new InvalidDataException(CartridgeSetupPresentation.FolderName(id)
                    + " må ikke ligge i Cartridges egne arbejdsfiler.");
        foreach (var (id, root) in chosen.Where(p => p.Id == CartridgeSetupSteps.Players))
            foreach (var other in chosen.Where(p => p.Id != id))
                if (Overlaps(root, other.Root))
                    throw new InvalidDataException("Spillerdata skal have sin egen mappe, adskilt fra "
                        + CartridgeSetupPresentation.FolderName(other.Id).ToLowerInvariant() + ".");
    }

    /// <summary>
    /// The same rule by physical identity: on Windows another drive letter, a mapped share or a
    /// mount point can reach the same folder under a different spelling. Elsewhere the path check
    /// of Separate is all there is.
    /// </summary>
    public static void SeparatePhysical(IReadOnlyList<CartridgeFolderChoice> folders, string deviceRoot)
    {
        if (!OperatingSystem.IsWindows()) return;
        var chosen = Chosen(folders).Where(p => Directory.Exists(p.Root)).ToArray();
        if (chosen.Length == 0) return;
        using var identities = new MigrationFolderIdentities();
        var device = Normalize(deviceRoot);
        var deviceIdentity = Directory.Exists(device) ? identities.Describe(device) : null;
        var described = chosen.Select(p => (p.Id, Identity: identities.Describe(p.Root))).ToArray();
        foreach (var (id, identity) in described)
            if (deviceIdentity is not null && MigrationFolderIdentities.Overlaps(identity, deviceIdentity))
                throw new InvalidDataException(CartridgeSetupPresentation.FolderName(id)
                    + " peger ind i Cartridges egne arbejdsfiler gennem en anden drevplacering.");
        foreach (var player in described.Where(p => p.Id == CartridgeSetupSteps.Players))
            foreach (var other in described.Where(p => p.Id != player.Id))
                if (MigrationFolderIdentities.Overlaps(player.Identity, other.Identity))
                    throw new InvalidDataException("Spillerdata deler fysisk mappe med "
                        + CartridgeSetupPresentation.FolderName(other.Id).ToLowerInvariant() + ".");
    }

    private static (string Id, string Root)[] Chosen(IReadOnlyList<CartridgeFolderChoice> folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        return folders.Where(p => p is { Root: not null } && p.Mode is not ("unselected" or "later"))
            .Select(p => (p.Id, Normalize(p.Root!))).ToArray();
    }
}
