using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QualeZo.Windows;

namespace LorroVel.Store;

/// <summary>
/// Keeps release dates for the store catalogue. A catalogue post names a repack, not the game's
/// release, so for each visible game without a release date from its own information the service
/// looks the title up in the public game metadata (the host's <see cref="IPublicGameMetadata"/>)
/// and stores a <see cref="StoreRelease"/> under the title's release key: the date and the matched
/// source when one title matches exactly, or an empty record so the title is not asked again for
/// 30 days. StoreCatalog folds these dates into its entries (browse by year, sort by release).
/// The service runs in the background once an hour, at most 200 titles a pass, one a second.
/// </summary>
public sealed class StoreReleaseMetadataService(StoreCatalog store, IPublicGameMetadata? metadata = null, ILogger<StoreReleaseMetadataService>? logger = null) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await RefreshAsync(200, TimeSpan.FromSeconds(1), stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { logger?.LogWarning("Store release dates could not be refreshed: {ErrorType}", ex.GetType().Name); }
            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Looks up at most <paramref name="limit"/> due titles, newest posts first; returns how many were stored.</summary>
    public async Task<int> RefreshAsync(int limit, TimeSpan pause, CancellationToken ct)
    {
        if (metadata is not { IsConfigured: true }) return 0;
        var now = DateTimeOffset.UtcNow;
        var releases = store.Releases();
        var due = store.VisibleEntries()
            .Where(e => e.Information?.Released is null)
            .OrderByDescending(e => e.PublishedUtc ?? e.ModifiedUtc)
            .Select(e => (Entry: e, Key: StoreCatalog.ReleaseKey(e)))
            .Where(e => e.Key.Length > 0 && (!releases.TryGetValue(e.Key, out var known) || known.Date is null && now - known.CheckedUtc > TimeSpan.FromDays(30)))
            .DistinctBy(e => e.Key)
            .Take(limit)
            .ToArray();
        var stored = 0;
        foreach (var (entry, key) in due)
        {
            var title = StorePresentation.Title(entry);
            IReadOnlyList<MetadataCandidate> candidates;
            try { candidates = await metadata.SearchAsync(title, 1, ct); }
            catch (ArgumentException) { candidates = []; }
            // Only an exact title match counts; a near match could give another game's date.
            var match = candidates.FirstOrDefault(c => GameTitleMatch.Key(c.Title) == key);
            DateOnly? date = null;
            if (match is not null)
                date = DateOnly.TryParse(match.Released, CultureInfo.InvariantCulture, out var released) ? released
                    : (await metadata.DetailsAsync(match.Id, ct))?.Information.Released;
            store.Release(new StoreRelease(key, date, match?.Id, now, match is null ? null : new MetadataIdentity(match.Provider ?? "Steam", match.Id.ToString(CultureInfo.InvariantCulture))));
            stored++;
            await Task.Delay(pause, ct);
        }
        return stored;
    }
}
