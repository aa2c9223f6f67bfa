/*
 * Pulls catalog entries from a WordPress REST API and RSS feed into a StoreCatalog, and keeps
 * per-entry archive passwords and link lists in protected files. SyncAsync pages through the
 * repack category and saves a resumable state (next page, anchor time, full or incremental mode)
 * with each batch, so an interrupted run continues from the last saved page; it ends by reading
 * the feed. AuditAsync and EnrichAsync refetch posts whose DetailSchema differs from
 * StorePresentation.Schema. RefreshDiscoveryAsync stores the hypervisor list and three popularity
 * rankings, fetching unknown posts first. Every post JSON becomes a StoreEntry through Parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace LorroVel;

public sealed class FitGirlCatalogProvider(HttpClient http, StoreCatalog catalog)
{
    private const string Root = "https://fitgirl-repacks.site/";
    /// <summary>
    /// Requests only post ids, 100 per page in ascending id order, and enriches in chunks of 50
    /// those whose stored DetailSchema differs from the current schema; an id the catalog doesn't
    /// know gives null there.
    /// </summary>
    public async Task AuditAsync(CancellationToken ct)
    {
        using var categories = await JsonAsync("wp-json/wp/v2/categories?slug=lossless-repack", ct);
        if (categories.RootElement.GetArrayLength() != 1)
        {
            throw new InvalidDataException("Repack category is unavailable.");
        }
        var category = categories.RootElement[0].GetProperty("id").GetInt32();
        var page = 1;
        while (true)
        {
            using var response = await http.GetAsync(Root + $"wp-json/wp/v2/posts?categories={category}&per_page=100&page={page}&orderby=id&order=asc&_fields=id", ct);
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var ids = json.RootElement.EnumerateArray().Select(p => p.GetProperty("id").GetInt64()).ToArray();
            foreach (var batch in ids.Where(id => catalog.Find(id)?.DetailSchema != StorePresentation.Schema).Chunk(50)) await EnrichAsync(batch, ct);
            // A missing or unparseable X-WP-TotalPages header yields int.MaxValue, leaving a short
            // page as the only stop: with 250 posts, pages hold 100, 100 and 50, and the 50 ends
            // the loop.
            var total = response.Headers.TryGetValues("X-WP-TotalPages", out var values) && int.TryParse(values.First(), out var parsedTotal) ? parsedTotal : int.MaxValue;
            if (ids.Length < 100 || page >= total) return;
            await Task.Delay(250, ct);
            page++;
        }
    }
    /// <summary>
    /// Stores the hypervisor list, then for each popularity period fetches posts the catalog lacks
    /// in the current schema before saving that period's ranking.
    /// </summary>
    public async Task RefreshDiscoveryAsync(CancellationToken ct)
    {
        var hypervisorPage = await http.GetStringAsync("https://fitgirl-repacks.site/all-hypervisor-bypassed-repacks-a-z/", ct);
        var hypervisorUrls = StorePresentation.HypervisorUrls(hypervisorPage);
        // Throwing on an empty parse keeps an unreadable page from being stored as an empty list.
        if (hypervisorUrls.Length == 0) throw new InvalidDataException("Hypervisor-listen kunne ikke læses.");
        catalog.Hypervisors(hypervisorUrls);
        foreach (var source in new (string Period, string Path)[] { ("week", ""), ("month", "pop-repacks/"), ("year", "popular-repacks-of-the-year/") })
        {
            var html = await http.GetStringAsync(Root + source.Path, ct);
            var items = StorePresentation.Popular(html, source.Period);
            if (items.Count == 0) throw new InvalidDataException("Popularitetslisten kunne ikke læses.");
            // Rebuilt for each period so posts batched for an earlier period are not requested
            // again.
            var known = catalog.Entries().Where(e => e.DetailSchema == StorePresentation.Schema).Select(e => e.Url).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var slugs = items.Where(i => !known.Contains(i.Item1)).Select(i => StoreLinks.Page(i.Item1).AbsolutePath.Trim('/')).ToArray();
            // Chunks of 100 match per_page=100, so one comma-joined slug request can return the
            // whole chunk.
            foreach (var batch in slugs.Chunk(100))
            {
                using var batchJson = await JsonAsync("wp-json/wp/v2/posts?per_page=100&slug=" + Uri.EscapeDataString(string.Join(',', batch))
                    + "&_fields=id,link,date_gmt,modified_gmt,title,content", ct);
                catalog.Batch(batchJson.RootElement.EnumerateArray().Select(Parse).ToArray());
            }
            catalog.Ranking(new(source.Period, Root + source.Path, items.Select(i => i.Item1).ToArray(), DateTimeOffset.UtcNow));
        }
    }
    /// <summary>
    /// Only the first 50 distinct ids are fetched per call, in a single request; AuditAsync passes
    /// chunks of exactly that size.
    /// </summary>
    public async Task EnrichAsync(IEnumerable<long> ids, CancellationToken ct)
    {
        foreach (var batch in ids.Distinct().Take(50).Chunk(50))
        {
            using var json = await JsonAsync("wp-json/wp/v2/posts?per_page=100&include=" + string.Join(',', batch)
                + "&_fields=id,link,date_gmt,modified_gmt,title,content", ct);
            catalog.Batch(json.RootElement.EnumerateArray().Select(Parse).ToArray());
        }
    }
    public async Task SyncAsync(CancellationToken ct)
    {
        var state = catalog.State();
        using var categories = await JsonAsync("wp-json/wp/v2/categories?slug=lossless-repack", ct);
        if (categories.RootElement.GetArrayLength() != 1) throw new InvalidDataException("Repack-kategorien kunne ikke findes.");
        var category = categories.RootElement[0].GetProperty("id").GetInt32();
        // A saved anchor means an unfinished run is resumed with the same cutoff time.
        var anchor = state.Anchor ?? DateTimeOffset.UtcNow;
        if (state.DetailSchema != StorePresentation.Schema) { anchor = DateTimeOffset.UtcNow; state = state with { NextPage = 1, Anchor = anchor, Complete = false, FullImport = true, DetailSchema = StorePresentation.Schema }; }
        // After a finished run a new one starts at page 1; it is full when no full run has
        // completed or the last one is over 30 days old, so 40 days gives full and 10 days gives
        // incremental.
        if (state.Complete) { anchor = DateTimeOffset.UtcNow; state = state with { NextPage = 1, Anchor = anchor, Complete = false, FullImport = state.FullCompletedUtc is null || anchor - state.FullCompletedUtc > TimeSpan.FromDays(30) }; }
        var incremental = state.CompletedUtc is not null && !state.FullImport;
        while (true)
        {
            var snapshot = Uri.EscapeDataString(anchor.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            // Incremental runs ask for posts modified between 24 hours before the last completion
            // and the anchor; full runs ask for posts published before the anchor, so posts added
            // during the run don't shift the pages.
            var filters = incremental ? "modified_before=" + snapshot + "&modified_after=" + Uri.EscapeDataString((state.CompletedUtc!.Value.AddHours(-24)).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture))
                : "before=" + snapshot;
            var path = $"wp-json/wp/v2/posts?categories={category}&per_page=100&page={state.NextPage}&orderby=id&order=asc&_fields=id,link,date_gmt,modified_gmt,title,content&" + filters;
            using var response = await http.GetAsync(Root + path, ct);
            // A resumed page past the end returns this error code and ends the loop as complete;
            // any other 400 reaches EnsureSuccessStatusCode and throws.
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest && state.NextPage > 1)
            {
                using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                if (error.RootElement.TryGetProperty("code", out var code) && code.GetString() == "rest_post_invalid_page_number") break;
            }
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var entries = json.RootElement.EnumerateArray().Select(Parse).ToArray();
            // The saved state already points at the following page, so a restart resumes after
            // this stored batch.
            state = state with { NextPage = state.NextPage + 1, Anchor = anchor };
            catalog.Batch(entries, state);
            var total = response.Headers.TryGetValues("X-WP-TotalPages", out var values) && int.TryParse(values.First(), out var parsedTotal) ? parsedTotal : int.MaxValue;
            if (entries.Length < 100 || state.NextPage > total) break;
            await Task.Delay(250, ct);
        }
        // An empty batch records completion and clears the anchor; FullCompletedUtc moves only
        // after a full run.
        catalog.Batch([], state with { Complete = true, CompletedUtc = anchor, Anchor = null, NextPage = 1, FullCompletedUtc = incremental ? state.FullCompletedUtc : anchor });
        await ReadFeedAsync("feed/", ct);
    }
    public async Task<StoreEntry> DetailsAsync(long id, CancellationToken ct)
    {
        using var json = await JsonAsync($"wp-json/wp/v2/posts/{id}?_fields=id,link,date_gmt,modified_gmt,title,content", ct);
        var entry = Parse(json.RootElement);
        catalog.Batch([entry]);
        return entry;
    }
    /// <summary>
    /// Feed items count only with a Lossless Repack category and no Updates Digest category; each
    /// one is refetched by slug from the REST API.
    /// </summary>
    private async Task ReadFeedAsync(string path, CancellationToken ct)
    {
        var xml = await http.GetStringAsync(Root + path, ct);
        // DTDs are refused and the document is capped at 4,000,000 characters.
        using var reader = XmlReader.Create(new StringReader(xml), new() { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 4_000_000 });
        var feed = XDocument.Load(reader);
        foreach (var item in feed.Descendants("item"))
        {
            var link = item.Element("link")?.Value;
            if (link is null || !item.Elements("category").Any(c => c.Value.Contains("Lossless Repack", StringComparison.OrdinalIgnoreCase)) || item.Elements("category").Any(c => c.Value.Contains("Updates Digest", StringComparison.OrdinalIgnoreCase))) continue;
            var slug = StoreLinks.Page(link).AbsolutePath.Trim('/');
            // Only a single-segment path is taken as a post slug.
            if (slug.Length == 0 || slug.Contains('/')) continue;
            using var json = await JsonAsync("wp-json/wp/v2/posts?slug=" + Uri.EscapeDataString(slug) + "&_fields=id,link,date_gmt,modified_gmt,title,content", ct);
            // Passing the current state unchanged stores entries without altering sync progress.
            catalog.Batch(json.RootElement.EnumerateArray().Select(Parse).ToArray(), catalog.State());
        }
    }
    /// <summary>
    /// Throws on a non-success status; the caller owns and disposes the returned document.
    /// </summary>
    private async Task<JsonDocument> JsonAsync(string path, CancellationToken ct)
    {
        using var response = await http.GetAsync(Root + path, ct);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    }
    private static StoreEntry Parse(JsonElement item) => Parse(item, true);
    private static StoreEntry Parse(JsonElement item, bool sources)
    {
        var title = StoreLinks.Text(item.GetProperty("title").GetProperty("rendered").GetString() ?? "");
        // Takes the first v-plus-digit token, so "Game v1.2.3 + DLC" gives "v1.2.3"; a match over
        // two seconds throws RegexMatchTimeoutException.
        var version = Regex.Match(title, @"\bv\d[\w.\-]+", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)).Value;
        // The GMT fields carry no offset, so "Z" is appended to read them as UTC; a bad published
        // date becomes null, while a bad modified date throws.
        var entry = new StoreEntry(item.GetProperty("id").GetInt64(), title,
            StoreLinks.Page(item.GetProperty("link").GetString()!).AbsoluteUri,
            DateTimeOffset.Parse(item.GetProperty("modified_gmt").GetString() + "Z"), null,
            version.Length > 0 ? version : null, "FitGirl",
            PublishedUtc: item.TryGetProperty("date_gmt", out var published) && DateTimeOffset.TryParse(published.GetString() + "Z", out var publishedUtc) ? publishedUtc : null);
        // Content is optional in the JSON; the single-argument Parse always asks Enrich to include
        // sources.
        return item.TryGetProperty("content", out var content) ? StorePresentation.Enrich(entry, content.GetProperty("rendered").GetString() ?? "", sources) : entry;
    }
}

public static class ProtectedLinks
{
    public static void SavePassword(string root, string id, string password)
    {
        // Rejects passwords over 500 characters or containing line breaks before anything is
        // written.
        if (password.Length > 500 || password.Contains('\n') || password.Contains('\r')) throw new ArgumentException("Ugyldigt arkivpassword.");
        // The protected bytes can only be read back by the same user (see ProtectedSecret).
        ProtectedSecret.Write(Path.Combine(root, "resolved-links", id + "-password.dpapi"), Encoding.UTF8.GetBytes(password));
    }
    public static string? Password(string root, string id)
    {
        // A missing password file returns null.
        var password = ProtectedSecret.Read(Path.Combine(root, "resolved-links", id + "-password.dpapi"));
        return password is null ? null : Encoding.UTF8.GetString(password);
    }
    /// <summary>
    /// Links go to a separate file from the password, as a UTF-8 JSON array.
    /// </summary>
    public static void Save(string root, string id, IReadOnlyList<string> links)
    {
        ProtectedSecret.Write(Path.Combine(root, "resolved-links", id + ".dpapi"), JsonSerializer.SerializeToUtf8Bytes(links));
    }
    public static IReadOnlyList<string> Load(string root, string id)
    {
        var json = ProtectedSecret.Read(Path.Combine(root, "resolved-links", id + ".dpapi"));
        // A missing file or a JSON null both give an empty list.
        if (json is null) return [];
        return JsonSerializer.Deserialize<string[]>(json) ?? [];
    }
}
