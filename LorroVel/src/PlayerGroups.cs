/*
 * Turns one to four distinct player profiles into a single identity and stores the member list so
 * it can be looked up later. One player keeps their own profile. Several players get "players:"
 * plus the uppercase hex SHA-256 of the JSON array of their ids in ordinal order, so input order
 * does not change the id. Register writes that sorted list, and Members reads it back and
 * recomputes the identity to confirm the file matches the id.
 */
using System.Text.Json;

namespace LorroVel;

/// <summary>
/// Composite identities for one to four player slots. The key is a hash of the ordered id list
/// and contains no profile names.
/// </summary>
public sealed class PlayerGroups(string dataRoot)
{
    private readonly string _dataRoot = dataRoot;
    public const int MaximumPlayers = 4;

    public static bool IsGroup(string id) => id.StartsWith("players:", StringComparison.Ordinal);

    public static CartridgeProfile Identity(IReadOnlyList<CartridgeProfile> players)
    {
        // Ids must be distinct, non-blank, at most 128 characters and not group ids themselves;
        // names must be non-blank and at most 60 characters.
        if (players.Count is < 1 or > MaximumPlayers || players.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != players.Count || players.Any(p => p is null || string.IsNullOrWhiteSpace(p.Id) || p.Id.Length > 128 || IsGroup(p.Id) || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 60)) throw new ArgumentException("Vælg 1–4 forskellige spillerprofiler.");
        if (players.Count == 1) return players[0];
        var ordered = players.OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
        var list = JsonSerializer.Serialize(ordered.Select(p => p.Id));
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(list)));
        var names = string.Join(" + ", ordered.Select(p => p.Name));
        // Joined names longer than 60 characters become the first 57 plus an ellipsis, 58
        // characters in all.
        return new CartridgeProfile("players:" + hash, names.Length <= 60 ? names : names[..57] + "…");
    }

    public CartridgeProfile Register(IReadOnlyList<CartridgeProfile> players)
    {
        var identity = Identity(players);
        // Nothing is written for a single player, whose identity is their own profile.
        if (players.Count > 1) SaveBackupSettingsStore.WriteJson(PathFor(identity.Id), players.OrderBy(p => p.Id, StringComparer.Ordinal).ToArray());
        return identity;
    }

    private string PathFor(string id) => Path.Combine(_dataRoot, "player-groups", GameSaveSettingsStore.Key(id) + ".json");

    /// <summary>Ordered member identities for an active scope; returns null for an ordinary profile.</summary>
    public CartridgeProfile[]? Members(string id)
    {
        if (!IsGroup(id)) return null;
        var stored = PlaythroughLibrary.Read<CartridgeProfile[]>(PathFor(id));
        if (stored is null) throw new InvalidDataException("Spillergruppen kunne ikke læses. Ingen gemte spil er skiftet.");
        if (Identity(stored).Id != id) throw new InvalidDataException("Spillergruppens identitet stemmer ikke.");
        return stored;
    }
}
