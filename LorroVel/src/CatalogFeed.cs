/*
 * Immutable records describe a remote catalog feed: a checkpoint of endpoint, epoch and revision,
 * a feed state snapshot, per-source availability, and a batch of store entries.
 */
namespace LorroVel;

public sealed record RemoteCatalogCheckpoint(string Endpoint, string Epoch, long Revision);

public sealed record CatalogFeedState(
    string? Epoch, long Revision, int Games, int Enriched, bool ImportComplete,
    string? Message, IReadOnlyList<StoreRanking>? Rankings, string[]? Hypervisors,
    CatalogSourceStatus[]? Sources = null);

public sealed record CatalogSourceStatus(
    string? Source, DateTimeOffset CheckedUtc, bool Available, string? Message);

public sealed record CatalogFeedBatch(
    string Epoch, long Target, long Next, bool Complete, StoreEntry[]? Entries);
