using System.Text.Json;

namespace LorroVel;

/// <summary>A point-in-time copy of the files in a save location.</summary>
public sealed record SaveBackupSnapshot(
    string Id,
    string ProfileId,
    string ProfileName,
    string GameId,
    string GameName,
    DateTimeOffset CreatedUtc,
    IReadOnlyList<SaveBackupFile> Files);
