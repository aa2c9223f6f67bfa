/*
 * Manages player profiles, multi-player groups and per-owner settings as JSON documents written
 * through PlayerDataFiles, and reads current state back through the shared index. Each change
 * looks up the indexed document, deserializes it, changes a copy with a record "with" expression
 * and writes it back, passing the old Sha256 where one exists. Selecting players updates the
 * single library document, creates group and settings documents on first use, and then bumps each
 * chosen profile's LastActive counter. Settings folders are found from the owner's profile or
 * group document path.
 */
namespace LorroVel;

public sealed class PlayerDataProfiles
{
    PlayerDataFiles files;
    public PlayerDataProfiles(PlayerDataFiles files)
    {
        this.files = files;
    }
    public PlayerDataIndex Index => files.Index;

    /// <summary>
    /// Trims the name and validates it against a limit of 60, then uses the given creation id or a
    /// fresh "N"-format Guid. If that id is already indexed for a profile with the same name, its
    /// folder is reused and profil.json is not rewritten. A different name throws. So repeated
    /// calls with the same id and name only add a missing settings file.
    /// </summary>
    public CartridgeProfile Create(string name, string? creationId = null)
    {
        name = name.Trim();
        PlayerDataFormat.Name(name, 60);
        var generated = creationId;
        if (creationId is null)
        {
            generated = Guid.NewGuid().ToString("N");
        }
        var createId = generated;
        if (!Guid.TryParseExact(createId, "N", out _))
            throw new ArgumentException("Profilens oprettelses-id er ugyldigt.");
        var doc = new PlayerProfileDocument(PlayerDataFormat.Version, createId, name, 0);
        var existing = Index.Find("profile", createId);
        if (existing is not null && PlayerDataFormat.Deserialize<PlayerProfileDocument>(existing.Json).Name != name)
            throw new InvalidOperationException("Oprettelses-id'et tilhører allerede en anden profil.");
        // An existing profile's folder is its path cut at the last slash, so
        // "Profiler/X/profil.json" gives "Profiler/X".
        var path = existing is null ? $"Profiler/{PlayerDataFormat.Named(name, doc.Id)}" : existing.RelativePath[..existing.RelativePath.LastIndexOf('/')];
        if (existing is null)
            files.Write($"{path}/profil.json", PlayerDataFormat.Serialize(doc));
        if (Index.Find("settings", createId) is null)
            files.Write($"{path}/indstillinger.json", PlayerDataFormat.Serialize(new PlayerSettingsDocument(PlayerDataFormat.Version, doc.Id, [], null)));
        return new(doc.Id, doc.Name);
    }

    public void Rename(string id, string name)
    {
        name = name.Trim();
        PlayerDataFormat.Name(name, 60);
        PlayerDataDocument old = Index.Find("profile", id) ?? throw new ArgumentException("Profilen findes ikke.");
        PlayerProfileDocument doc = PlayerDataFormat.Deserialize<PlayerProfileDocument>(old.Json) with {Name = name};
        files.Write(old.RelativePath, PlayerDataFormat.Serialize(doc), old.Sha256);
    }
    public CartridgeProfile SelectPlayers(IReadOnlyList<string> ids)
    {
        // Requires between 1 and PlayerGroups.MaximumPlayers ids with no ordinal duplicates, and
        // each id must match a listed profile.
        if (ids.Count is < 1 or > PlayerGroups.MaximumPlayers || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
            throw new ArgumentException("Vælg 1–4 forskellige spillerprofiler.");
        var profiles = Index.Profiles();
        var owners = ids.Select(id => profiles.SingleOrDefault(p => p.Id == id) ?? throw new ArgumentException("Profilen findes ikke.")).ToArray();
        var owner = PlayerGroups.Identity(owners);
        var library = Index.Documents("library").Single();
        var currentLibrary = PlayerDataFormat.Deserialize<PlayerLibraryDocument>(library.Json);
        // If the library already holds exactly these ids in this order, nothing is written. A
        // reordered list counts as a change.
        if (currentLibrary.PlayerIds.SequenceEqual(ids, StringComparer.Ordinal))
            return owner;
        if (owners.Length > 1 && Index.Find("group", owner.Id) is null)
        {
            var groupFolder = $"Spillergrupper/{PlayerDataFormat.Named(owner.Name, owner.Id)}";
            files.Write($"{groupFolder}/gruppe.json", PlayerDataFormat.Serialize(new PlayerGroupDocument(PlayerDataFormat.Version, owner.Id, owner.Name, owners.Select(p => p.Id).ToArray())));
        }
        if (owners.Length > 1 && Index.Find("settings", owner.Id) is null)
            files.Write($"{OwnerFolder(owner.Id)}/indstillinger.json", PlayerDataFormat.Serialize(new PlayerSettingsDocument(PlayerDataFormat.Version, owner.Id, [], null)));
        var changed = currentLibrary with {PlayerIds = ids.ToArray()};
        files.Write(library.RelativePath, PlayerDataFormat.Serialize(changed), library.Sha256);
        // Ids are marked from last to first, so the first listed id is marked last.
        foreach (var playerId in ((IEnumerable<string>)ids).Reverse())
            MarkSelected(playerId);
        return owner;
    }

    public void MarkSelected(string id)
    {
        var profiles = Index.Documents("profile");
        PlayerDataDocument old = profiles.SingleOrDefault(p => p.Id == id) ?? throw new ArgumentException("Profilen findes ikke.");
        try
        {
            // The next value is one above the highest LastActive of all profiles, so values 3 and
            // 7 give 8. The checked block makes overflow throw. Like the listed I/O, data and
            // Sqlite errors, that exception is swallowed, so a failed mark leaves the rest of the
            // selection in effect.
            var next = checked(profiles.Select(p => PlayerDataFormat.Deserialize<PlayerProfileDocument>(p.Json).LastActive).DefaultIfEmpty().Max() + 1);
            var doc = PlayerDataFormat.Deserialize<PlayerProfileDocument>(old.Json) with {LastActive = next};
            files.Write(old.RelativePath, PlayerDataFormat.Serialize(doc), old.Sha256);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or OverflowException or Microsoft.Data.Sqlite.SqliteException) { }
    }

    public void SaveSettings(string owner, Dictionary<string, System.Text.Json.JsonElement> values)
    {
        PlayerDataDocument? old = Index.Find("settings", owner);
        // A missing settings document starts empty, and its path then comes from OwnerFolder,
        // which throws for an unknown owner.
        var doc = old is null ? new PlayerSettingsDocument(PlayerDataFormat.Version, owner, [], null) : PlayerDataFormat.Deserialize<PlayerSettingsDocument>(old.Json);
        files.Write(old?.RelativePath ?? $"{OwnerFolder(owner)}/indstillinger.json", PlayerDataFormat.Serialize(doc with {Values = values}), old?.Sha256);
    }

    public void SelectRun(string owner, string game, string run)
    {
        PlayerDataDocument playthrough = Index.Find("playthrough", run) ?? throw new ArgumentException("Gennemspilningen findes ikke.");
        var parsed = PlayerDataFormat.Deserialize<PlayerPlaythroughDocument>(playthrough.Json);
        if (parsed.OwnerId != owner || parsed.GameId != game)
            throw new ArgumentException("Gennemspilningen tilhører et andet spil eller en anden spiller.");
        PlayerDataDocument? old = Index.Find("settings", owner);
        var doc = old is null ? new PlayerSettingsDocument(PlayerDataFormat.Version, owner, [], null) : PlayerDataFormat.Deserialize<PlayerSettingsDocument>(old.Json);
        // Keeps one selection per game: any earlier entry for this game is dropped before the new
        // run is appended.
        var selected = doc.SelectedPlaythroughs.Where(p => p.GameId != game).Append(new SelectedPlaythrough(game, run)).ToArray();
        files.Write(old?.RelativePath ?? $"{OwnerFolder(owner)}/indstillinger.json", PlayerDataFormat.Serialize(doc with {SelectedPlaythroughs = selected}), old?.Sha256);
    }

    public string OwnerFolder(string owner)
    {
        // Ids that PlayerGroups.IsGroup recognises resolve through group documents and all others
        // through profiles. The folder is the document path up to its last slash.
        PlayerDataDocument document = Index.Find(PlayerGroups.IsGroup(owner) ? "group" : "profile", owner) ?? throw new ArgumentException("Spilleren findes ikke.");
        return document.RelativePath[..document.RelativePath.LastIndexOf('/')];
    }
}

public sealed record PlayerDataView(PlayerDataState State, IReadOnlyList<CartridgeProfile> Profiles, IReadOnlyList<PlayerGroupDocument> Groups, CartridgeProfile ActiveOwner, PlayerSettingsDocument Settings, IReadOnlyList<SavedGameChoice> SavedGames);
