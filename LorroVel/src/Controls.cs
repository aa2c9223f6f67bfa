/*
 * Pairs up to four connected controllers with player numbers 1–4 and the profiles they pick.
 * UpdateConnections syncs players with the connected ids, Assign binds a checked profile, and
 * Pending and ProfileIds read players in number order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroVel;

public sealed record ControllerPlayer(string ControllerId, int Number, string? ProfileId = null);

public sealed class ControllerPlayers
{
    private readonly List<ControllerPlayer> _players = new();

    public IReadOnlyList<ControllerPlayer> Players => _players.ToArray();
    public ControllerPlayer? Pending => _players.OrderBy(p => p.Number).FirstOrDefault(p => p.ProfileId == null);
    public IReadOnlyList<string> ProfileIds => _players.OrderBy(p => p.Number).Select(p => p.ProfileId).OfType<string>().ToArray();

    public bool UpdateConnections(IEnumerable<string> ids)
    {
        var connected = ids.Distinct(StringComparer.Ordinal).ToArray();
        // Departed controllers are removed first, which frees their numbers for newcomers.
        var changed = _players.RemoveAll(p => !connected.Contains(p.ControllerId, StringComparer.Ordinal)) > 0;
        foreach (var id in connected)
        {
            if (_players.Count == 4) break;
            if (_players.Any(p => p.ControllerId == id)) continue;
            // Takes the lowest free number: with players 1 and 3 left, a newcomer gets 2.
            var number = Enumerable.Range(1, 4).First(n => _players.All(p => p.Number != n));
            _players.Add(new ControllerPlayer(id, number));
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// A null profileId matches any player who still has no profile.
    /// </summary>
    public bool IsClaimed(string? profileId, string? exceptController = null) =>
        _players.Any(p => p.ControllerId != exceptController && p.ProfileId == profileId);

    public IReadOnlyList<string> Selection(string controllerId, string profileId)
    {
        if (_players.All(p => p.ControllerId != controllerId) || IsClaimed(profileId, controllerId))
            throw new ArgumentException("Profilen bruges allerede af en anden controller.");
        // Builds the profile list as it would be after the assignment, skipping players without a
        // profile.
        return _players.OrderBy(p => p.Number).Select(p => p.ControllerId == controllerId ? profileId : p.ProfileId).OfType<string>().ToArray();
    }

    public void Assign(string controllerId, string profileId)
    {
        // Only checks; it throws before any change if the controller is unknown or another
        // controller holds the profile.
        _ = Selection(controllerId, profileId);
        var index = _players.FindIndex(p => p.ControllerId == controllerId);
        _players[index] = _players[index] with { ProfileId = profileId };
    }
}
