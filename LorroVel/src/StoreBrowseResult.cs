/*
 * Records for store browsing: a result bundles entries, a total count, genre and year options,
 * featured entries and rankings.
 */
namespace LorroVel;

public sealed record StoreRanking(string Period, string SourceUrl, string[] Urls, DateTimeOffset UpdatedUtc);
public sealed record StoreBrowseOptions(string[] Genres, int[] Years);
/// <summary>
/// SelectedSource may be omitted and then defaults to null.
/// </summary>
public sealed record StoreRelease(string TitleKey, DateOnly? Date, int? SourceId, DateTimeOffset CheckedUtc, MetadataIdentity? SelectedSource = null);
public sealed record StoreBrowseResult(IReadOnlyList<StoreEntry> Entries, int Total, StoreBrowseOptions Options, IReadOnlyList<StoreEntry> Featured, IReadOnlyList<StoreRanking> Rankings);
