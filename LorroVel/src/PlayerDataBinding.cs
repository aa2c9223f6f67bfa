namespace LorroVel;

/// <summary>
/// The pointer from a device to its player-data folder, kept as <c>player-data-location.json</c> in
/// the runtime data root. IndexName is the file name of the local index database beside it.
/// </summary>
public sealed record PlayerDataLocation(int FormatVersion, string LibraryId, string Root, string IndexName);

/// <summary>Binds a device root to its player-data folder and opens it.</summary>
public static class PlayerDataBinding
{
    public static string LocationPath(string deviceRoot) =>
        Path.Combine(CartridgeRuntimeData.Root(deviceRoot), "player-data-location.json");

    /// <summary>One index per library, so binding another library never mixes their documents.</summary>
    public static string IndexName(string libraryId)
    {
        PlayerDataFormat.Identifier(libraryId);
        return "player-index-" + GameSaveSettingsStore.Key(libraryId).ToLowerInvariant() + ".sqlite";
    }

    public static string IndexPath(string deviceRoot, PlayerDataLocation location)
    {
        if (location.IndexName != IndexName(location.LibraryId))
            throw new InvalidDataException("Spillerdataenes indeks har et ukendt navn.");
        return Path.Combine(CartridgeRuntimeData.Root(deviceRoot), location.IndexName);
    }

    /// <summary>Null when the device is not bound; a pointer that fails its checks throws.</summary>
    public static PlayerDataLocation? Location(string deviceRoot)
    {
        var path = LocationPath(deviceRoot);
        PlaythroughLibrary.CheckPath(path);
        if (!File.Exists(path)) return null;
        var location = PlayerDataFormat.Deserialize<PlayerDataLocation>(CartridgeSetup.Read(path, 16384));
        PlayerDataFormat.Format(location.FormatVersion);
        PlayerDataFormat.Identifier(location.LibraryId);
        if (string.IsNullOrWhiteSpace(location.Root) || !Path.IsPathFullyQualified(location.Root) || location.IndexName != IndexName(location.LibraryId))
            throw new InvalidDataException("Spillerdataenes placering kræver gennemgang.");
        return location;
    }

    /// <summary>
    /// The bound folder with its index, or null when the device has no player data. With
    /// initialize the index is created if needed and brought up to the folder once; a folder that
    /// is unreachable right now is still returned, its index marked so.
    /// </summary>
    public static PlayerDataFiles? Open(string deviceRoot, bool initialize = false)
    {
        var location = Location(deviceRoot);
        if (location is null) return null;
        var files = new PlayerDataFiles(location.Root, new PlayerDataIndex(IndexPath(deviceRoot, location), initialize));
        if (!initialize) return files;
        try
        {
            if (files.Index.State().LibraryId is { } indexed && indexed != location.LibraryId)
                throw new InvalidOperationException("Indekset tilhører andre spillerdata.");
            files.Reconcile();
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
        {
            files.Index.Unavailable("needs_review");
        }
        return files;
    }

    /// <summary>The selected players, the active one first.</summary>
    public static IReadOnlyList<CartridgeProfile> Players(PlayerDataIndex index)
    {
        var players = index.Players();
        return players.Length != 0 ? players : throw new InvalidOperationException("Vælg en spiller i Spillerdata først.");
    }

    /// <summary>
    /// The portable profiles that replace the local profile database once its device root is bound
    /// to player data; null while it is not.
    /// </summary>
    public static PlayerDataProfiles? ProfilesFor(string profilesDatabasePath)
    {
        var deviceRoot = Path.GetDirectoryName(Path.GetFullPath(profilesDatabasePath))!;
        return Open(deviceRoot) is { } files ? new PlayerDataProfiles(files) : null;
    }
}
