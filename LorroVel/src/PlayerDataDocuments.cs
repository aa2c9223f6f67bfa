using System.Text.Json;

namespace LorroVel;

/// <summary>
/// One file of a save set: its path relative to the set, its SHA-256 in lower-case hex and its size.
/// The property names are part of the journal and player-data formats.
/// </summary>
public sealed record CurrentSaveFile(string Path, string Sha256, long Bytes);

// The player-data documents below are the file format of the portable player-data folder; their
// property names (camelCase through PlayerDataFormat.Json) are what the files contain.

/// <summary>cartridge.json at the root: the library identity and the selected players, first is active.</summary>
public sealed record PlayerLibraryDocument(int FormatVersion, string LibraryId, string[] PlayerIds);

/// <summary>profil.json; LastActive is an activity sequence number, highest is most recently chosen.</summary>
public sealed record PlayerProfileDocument(int FormatVersion, string Id, string Name, long LastActive);

/// <summary>gruppe.json; the id is PlayerGroups.Identity of the members.</summary>
public sealed record PlayerGroupDocument(int FormatVersion, string Id, string Name, string[] PlayerIds);

/// <summary>The playthrough an owner has chosen for one game (GameId is the portable game id).</summary>
public sealed record SelectedPlaythrough(string GameId, string PlaythroughId);

/// <summary>indstillinger.json of a profile or group: chosen playthroughs and portable settings.</summary>
public sealed record PlayerSettingsDocument(int FormatVersion, string OwnerId, SelectedPlaythrough[] SelectedPlaythroughs,
    Dictionary<string, JsonElement>? Values = null);
