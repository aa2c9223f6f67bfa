using LorroVel;
using Microsoft.Extensions.DependencyInjection;
using StoreStubs;

namespace Kit.Tests.Store;

/// <summary>
/// The Store module in the host, spoken to over the command pipe as the front end does, with the
/// catalogue site, TorBox and the file hosts as loopback stand-ins and aria2 carrying the bytes
/// through the module's gateway.
/// </summary>
[Collection(KitHostCollection.Name)]
public sealed class StoreModuleTests
{
    private const string Magnet = "magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=hollow";

    // The catalogue is synced from the site (posts, feed, hypervisor list, popularity) and
    // browsed, searched, filtered and opened over the pipe; hypervisor repacks stay hidden.
    [Fact]
    public async Task Catalogue_is_synced_from_the_site_and_browsed_searched_and_opened()
    {
        await using var store = await StoreKit.StartAsync(
            StoreKit.Post(11, "elden-ring", "Elden Ring", "Action, RPG", 1, Magnet),
            StoreKit.Post(12, "hollow-knight", "Hollow Knight", "Platformer", 2, "https://pixeldrain.com/u/hk1"),
            StoreKit.Post(13, "some-hypervisor-repack", "Sneaky Game", "Action", 3, Magnet));
        var browse = await store.UntilAsync("store.browse", reply => reply.StoreRankings?.Count == 3);
        Assert.Equal(2, browse.StoreTotal);
        Assert.Equal(["Hollow Knight", "Elden Ring"], browse.StoreEntries!.Select(e => e.Title));
        Assert.Contains("RPG", browse.StoreOptions!.Genres);
        var search = await store.SendAsync(new CartridgeRequest(1, "store.search", Search: "hollow"));
        Assert.Equal([12L], search.StoreEntries!.Select(e => e.Id));
        var genre = await store.SendAsync(new CartridgeRequest(1, "store.browse", StoreGenre: "RPG"));
        Assert.Equal([11L], genre.StoreEntries!.Select(e => e.Id));
        var details = await store.SendAsync(new CartridgeRequest(1, "store.details", StoreId: 11));
        Assert.Equal([Magnet], details.StoreEntry!.Sources);
        Assert.Equal("All about Elden Ring.", details.StoreEntry.Description);
        Assert.Equal("store_entry_not_found", (await store.SendAsync(new CartridgeRequest(1, "store.details", StoreId: 99))).Code);
        Assert.Contains(store.Site.Requests, r => r.StartsWith("GET /feed/", StringComparison.Ordinal));
    }

    // A container's link list and archive password are stored, the parts come from the
    // direct host through the gateway, are hashed and published with cartridge-package.json, the
    // game is registered in the library, and the password reads back.
    [Fact]
    public async Task Container_download_from_a_direct_host_is_published_and_keeps_its_password()
    {
        const string container = "https://filecrypt.cc/Container/AB12CD34.html";
        await using var store = await StoreKit.StartAsync(StoreKit.Post(21, "big-game", "Big Game", "RPG", 1, container));
        var parts = new[] { StubFile.Random("setup-fitgirl-01.bin", 300_000, 1), StubFile.Random("setup-fitgirl-02.bin", 200_000, 2) };
        store.Files.Add("part1", parts[0]);
        store.Files.Add("part2", parts[1]);
        var job = await store.EnqueueAsync(21, container);
        Assert.Equal("captcha", job.State);
        var links = await store.SendAsync(new CartridgeRequest(1, "download.links", JobId: job.Id,
            Links: ["https://pixeldrain.com/u/part1", "https://pixeldrain.com/u/part2"], ArchivePassword: "fg-secret"));
        Assert.True(links.Success, links.Message);
        job = await store.JobAsync(job.Id, j => j.State is "complete" or "error");
        Assert.Equal("complete", job.State);
        foreach (var part in parts)
            Assert.Equal(part.Content, File.ReadAllBytes(Path.Combine(job.PublishedPath!, part.Name)));
        var manifest = PackagePaths.Read<PackageManifest>(Path.Combine(job.PublishedPath!, "cartridge-package.json"))!;
        Assert.Equal(parts.Select(p => p.Sha256), manifest.Files.Select(f => f.LocalSha256!.ToLowerInvariant()));
        var versions = await store.SendAsync(new CartridgeRequest(1, "game.versions", job.GameId));
        Assert.Equal(job.PublishedPath, store.Kit.Services.GetRequiredService<ArchiveLibrary>().All().Single(a => a.GameId == job.GameId).Path);
        Assert.Equal(21, versions.GameSource!.PostId);
        Assert.Equal("fg-secret", (await store.SendAsync(new CartridgeRequest(1, "download.password", JobId: job.Id))).Message);
    }

    // Through TorBox: a torrent job waits for the key, then TorBox's files (one in a folder) are
    // fetched through the gateway and published.
    [Fact]
    public async Task Torrent_download_waits_for_the_TorBox_key_and_is_published()
    {
        await using var store = await StoreKit.StartAsync(StoreKit.Post(31, "hollow", "Hollow", "Platformer", 1, Magnet));
        var files = new[] { StubFile.Random("setup.exe", 150_000, 3), StubFile.Random("MD5/fitgirl.md5", 1_000, 4) };
        store.TorBox.AddTorrent("0123456789abcdef0123456789abcdef01234567", "Hollow [FitGirl Repack]", files);
        var job = await store.EnqueueAsync(31, Magnet);
        await store.JobAsync(job.Id, j => j.State == "needs_key");
        Assert.True((await store.SendAsync(new CartridgeRequest(1, "store.torbox", ApiKey: StoreKit.TorBoxKey))).TorBoxConfigured);
        job = await store.JobAsync(job.Id, j => j.State is "complete" or "error");
        Assert.Equal("complete", job.State);
        foreach (var file in files)
            Assert.Equal(file.Content, File.ReadAllBytes(Path.Combine(job.PublishedPath!, file.Name)));
        Assert.NotNull(store.Kit.Services.GetRequiredService<GameCatalog>().Find(job.GameId!));
    }

    // With one transfer slot, pausing a running transfer and resuming it continues the partial
    // file; prioritising and moving reorder the queue; cancel, remove and restore act on the journal.
    [Fact]
    public async Task Queue_is_paused_resumed_cancelled_and_reordered()
    {
        await using var store = await StoreKit.StartAsync(
            StoreKit.Post(41, "slow-game", "Slow Game", "RPG", 1, "https://pixeldrain.com/u/slow"),
            StoreKit.Post(42, "second-game", "Second Game", "RPG", 2, "https://pixeldrain.com/u/second"),
            StoreKit.Post(43, "third-game", "Third Game", "RPG", 3, "https://pixeldrain.com/u/third"));
        var slow = StubFile.Random("slow.bin", 600_000, 5);
        store.Files.Add("slow", slow, bytesPerSecond: 200_000);
        store.Files.Add("second", StubFile.Random("second.bin", 50_000, 6));
        store.Files.Add("third", StubFile.Random("third.bin", 50_000, 7));
        await store.SendAsync(new CartridgeRequest(1, "download.settings", Downloads: new DownloadSettings(store.Downloads, 1)));
        await store.SendAsync(new CartridgeRequest(1, "download.settings", Downloads: new DownloadSettings(store.Downloads, 1, true)));
        var first = await store.EnqueueAsync(41, "https://pixeldrain.com/u/slow");
        var second = await store.EnqueueAsync(42, "https://pixeldrain.com/u/second");
        var third = await store.EnqueueAsync(43, "https://pixeldrain.com/u/third");

        await store.SendAsync(new CartridgeRequest(1, "download.prioritize", JobId: third.Id));
        var moved = await store.SendAsync(new CartridgeRequest(1, "download.move_down", JobId: third.Id));
        Assert.Equal([first.Id, third.Id, second.Id], moved.Downloads!.Select(j => j.Id));
        await store.SendAsync(new CartridgeRequest(1, "download.cancel", JobId: third.Id));
        await store.SendAsync(new CartridgeRequest(1, "download.remove", JobId: third.Id));
        Assert.Equal([third.Id], (await store.SendAsync(new CartridgeRequest(1, "download.removed"))).Downloads!.Select(j => j.Id));
        await store.SendAsync(new CartridgeRequest(1, "download.restore", JobId: third.Id));
        Assert.Equal([first.Id, second.Id, third.Id], (await store.SendAsync(new CartridgeRequest(1, "download.list"))).Downloads!.Select(j => j.Id));

        await store.SendAsync(new CartridgeRequest(1, "download.settings", Downloads: new DownloadSettings(store.Downloads, 1)));
        var running = await store.JobAsync(first.Id, j => j.State == "transferring" && j.Files!.Single().DownloadedBytes > 0);
        var paused = await store.SendAsync(new CartridgeRequest(1, "download.pause", JobId: first.Id));
        Assert.True(paused.Success, paused.Message);
        var kept = await store.JobAsync(first.Id, j => j.State == "paused");
        Assert.InRange(kept.Files!.Single().DownloadedBytes, 1, slow.Content.Length - 1);
        // With the slow job paused, the slot goes to the next one.
        await store.JobAsync(second.Id, j => j.State == "complete");
        await store.SendAsync(new CartridgeRequest(1, "download.resume", JobId: first.Id));
        var done = await store.JobAsync(first.Id, j => j.State is "complete" or "error");
        Assert.Equal("complete", done.State);
        Assert.Equal(slow.Content, File.ReadAllBytes(Path.Combine(done.PublishedPath!, "slow.bin")));
        // The resumed transfer asked the source for the rest only.
        Assert.Contains(store.Files.Requests, r => r.StartsWith("GET /api/file/slow", StringComparison.Ordinal) && r.Contains(" bytes=") && !r.Contains("bytes=0-"));
    }

    // A source that answers 429 puts the job in waiting_source until its Retry-After has
    // passed, and the job is then fetched.
    [Fact]
    public async Task Rate_limited_source_is_retried_after_its_wait()
    {
        await using var store = await StoreKit.StartAsync(StoreKit.Post(51, "busy-game", "Busy Game", "RPG", 1, "https://pixeldrain.com/u/busy"));
        var file = StubFile.Random("busy.bin", 80_000, 8);
        store.Files.Add("busy", file, rateLimited: 1);
        var job = await store.EnqueueAsync(51, "https://pixeldrain.com/u/busy");
        var waited = await store.JobAsync(job.Id, j => j.ErrorCode == "source_rate_limit" || j.State == "complete");
        Assert.Equal("waiting_source", waited.State);
        Assert.True(waited.RetryAt > DateTimeOffset.UtcNow.AddMilliseconds(-500));
        var done = await store.JobAsync(job.Id, j => j.State is "complete" or "error");
        Assert.Equal("complete", done.State);
        Assert.Equal(1, store.Files.RateLimitAnswers);
    }

    // A file host that shows a check page hands its link out for the browser; the captured
    // browser download then carries the job.
    [Fact]
    public async Task Host_link_needing_a_browser_check_takes_the_captured_download()
    {
        const string link = "https://fuckingfast.co/ff1";
        await using var store = await StoreKit.StartAsync(StoreKit.Post(61, "checked-game", "Checked Game", "RPG", 1, link));
        var file = StubFile.Random("checked.bin", 70_000, 9);
        store.Files.Add("ff1", file, browser: true);
        var job = await store.EnqueueAsync(61, link);
        await store.JobAsync(job.Id, j => j.State == "host_captcha");
        Assert.Equal(link, (await store.SendAsync(new CartridgeRequest(1, "download.host", JobId: job.Id))).DownloadSource);
        var captured = await store.SendAsync(new CartridgeRequest(1, "download.host.resolve", JobId: job.Id, HostResolutionIndex: 0,
            DirectDownload: new BrowserDownload("https://fuckingfast.co/dl/ff1", "checked.bin", file.Content.Length, "Mozilla/5.0", "session=abc")));
        Assert.Equal("queued", captured.Downloads!.Single().State);
        var done = await store.JobAsync(job.Id, j => j.State is "complete" or "error");
        Assert.Equal("complete", done.State);
        Assert.Equal(file.Content, File.ReadAllBytes(Path.Combine(done.PublishedPath!, "checked.bin")));
    }
}
