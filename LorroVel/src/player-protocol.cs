using System;

namespace LorroVel;

public sealed record CurrentProgress(string Id, string Device, DateTimeOffset SavedUtc, string SavePath, CurrentSaveFile[] Files);
/// <summary>
/// The last three positional parameters are optional, so a document can be built without them; they
/// then default to null, zero played seconds and null.
/// </summary>
public sealed record PlayerPlaythroughDocument(int FormatVersion, string Id, string OwnerId, string GameId, string Name, string GameName, string State, CurrentProgress[] Progress, string? LastPublishedProgressId = null, long PlayedSeconds = 0, DateTimeOffset? LastPlayedUtc = null);
public sealed record PlayerTombstone(string Kind, string Id, string OperationId);
/// <summary>
/// Groups tombstone entries under one LibraryId along with a FormatVersion number.
/// </summary>
public sealed record PlayerTombstonesDocument(int FormatVersion, string LibraryId, PlayerTombstone[] Entries);
public sealed record PlayerDataDocument(string Kind, string Id, string RelativePath, string Json, string Sha256);
