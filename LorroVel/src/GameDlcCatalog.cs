namespace LorroVel;

/// <summary>One DLC of a game's store listing; Id is the DLC's Steam app id.</summary>
public sealed record GameDlcItem(long Id, string Name, string? ImageUrl = null, string? ArtworkPath = null);

/// <summary>The DLC list known for a game, keyed by the game's Steam app id.</summary>
public sealed record GameDlcCatalog(string GameId, long SteamId, GameDlcItem[] Items);

/// <summary>Reads dlc/&lt;key&gt;.json under the data root, the file a backup captures and a restore writes back.</summary>
public sealed class GameDlcCatalogStore(string dataRoot)
{
    const int MaximumBytes = 1024 * 1024, MaximumItems = 2500;

    /// <summary>
    /// Returns null when no catalog is stored. A file that belongs to another game, is too large or
    /// has invalid items is refused, the same rules a backup applies.
    /// </summary>
    public GameDlcCatalog? Load(string gameId)
    {
        var path = Path.Combine(dataRoot, "dlc", GameSaveSettingsStore.Key(gameId) + ".json");
        if (!File.Exists(path)) return null;
        GameFilePaths.EnsureNoLinks(path);
        if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("DLC-listen er for stor.");
        var catalog = PackagePaths.Read<GameDlcCatalog>(path);
        if (catalog is null || catalog.GameId != gameId || catalog.Items is null || catalog.Items.Length > MaximumItems ||
            catalog.Items.Any(item => item is null || item.Id <= 0 || string.IsNullOrWhiteSpace(item.Name)))
            throw new InvalidDataException("DLC-listen er ugyldig.");
        return catalog;
    }
}
