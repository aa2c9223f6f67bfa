namespace LorroVel;

/// <summary>
/// A player profile as the core and the pipe see it. It travels as JSON (legacy player-group
/// files, playthrough revisions, replies), so it stays a positional record.
/// </summary>
public sealed record CartridgeProfile(string Id, string Name);
