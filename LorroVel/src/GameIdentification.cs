/*
 * Works out how games are matched and where they are installed. TitleKey turns a title into a
 * compact lowercase key for comparison. Variant labels a path by the marker words it contains.
 * InstallationRoot uses the receipt's destination when there is one, otherwise searches upward
 * from the install path for an uninstaller.
 */
using System.Text.RegularExpressions;

namespace LorroVel;

/// <summary>Classifies library titles against the mirrored site catalog and against what is already local.</summary>
public sealed class GameIdentification(GameCatalog games, StoreCatalog store, ArchiveLibrary archives,
    Func<Game, InstallationReceipt?, InstalledGameVersion>? readVersion = null, Func<Game, bool>? busy = null)
{
    readonly LibraryGameVersions _libraryVersions = new();

    /// <summary>Matching is deliberately independent of trailing punctuation in folder names.</summary>
    public static string TitleKey(string title)
    {
        title = ArchiveLibrary.Title(title + ".zip");
        // Drops an edition suffix and everything after it, case-insensitively, so "Halo - Game of
        // the Year Edition" becomes "Halo".
        title = Regex.Replace(title, @"(?i)\s*(?:[-–:]\s*)?(?:digital\s+)?(?:deluxe|ultimate|complete|game of the year|standard)\s+(?:edition|season)\b.*$", "", RegexOptions.None, TimeSpan.FromSeconds(1));
        // Keeps only letters and digits, so "Half-Life 2" gives "halflife2".
        return Regex.Replace(title.ToLowerInvariant(), @"[^\p{L}\p{N}]", "", RegexOptions.None, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// The DODI check runs first, so a path naming both groups yields "DODI".
    /// </summary>
    static string? Variant(string? path) => path?.Contains("DODI", StringComparison.OrdinalIgnoreCase) == true ? "DODI" :
        path is not null && path.Contains("FitGirl", StringComparison.OrdinalIgnoreCase) ? path.Contains("Hypervisor", StringComparison.OrdinalIgnoreCase) ? "FitGirl-HV" : "FitGirl" : null;

    public static string InstallationRoot(Game game, InstallationReceipt? receipt)
    {
        if (receipt is not null) return receipt.Destination;
        var installPath = Path.GetFullPath(game.InstallPath);
        var directory = new DirectoryInfo(installPath);
        // Checks at most three levels and only directories that have a grandparent: for
        // C:\Games\X\bin it looks in bin and X, never in Games.
        for (var i = 0; i < 3 && directory.Parent?.Parent is not null; i++, directory = directory.Parent)
            if (Directory.EnumerateFiles(directory.FullName, "unins*.exe").Any()) return directory.FullName;
        return installPath;
    }
}
