/*
 * Builds a KitHost with the Store module, with its catalogue site, torrent service and file host
 * endpoints pointed at loopback stubs. It then starts the store service, sets a download folder
 * and waits for the catalogue sync before handing the kit to a test. Tests reach the module only
 * through SendAsync, and use UntilAsync and JobAsync to poll until a reply or a job reaches the
 * wanted state.
 */
using LorroVel;
using LorroVel.Store;
using Microsoft.Extensions.DependencyInjection;
using StoreStubs;

namespace Kit.Tests.Store;

/// <summary>
/// The host with the Store module (KitHost, preview), its endpoint settings pointing at the three
/// loopback stand-ins, aria2 from the system, and a download folder. Preview registers the store
/// service without starting it, so the test starts it as the host would outside preview.
/// </summary>
internal sealed class StoreKit : IAsyncDisposable
{
    public required KitHost Kit { get; init; }
    public required CatalogSiteStub Site { get; init; }
    public required TorBoxStub TorBox { get; init; }
    public required FileHostStub Files { get; init; }
    public required string Downloads { get; init; }
    /// <summary>
    /// Null until StartAsync assigns it. DisposeAsync relies on it being set.
    /// </summary>
    private CartridgeStoreService _service = null!;

    /// <summary>
    /// The key TorBoxStub is built with; tests send it through store.torbox to unblock jobs waiting
    /// in needs_key.
    /// </summary>
    public const string TorBoxKey = "stand-in-key-42";

    public static async Task<StoreKit> StartAsync(params StubPost[] posts)
    {
        // The site lists one slug as a hypervisor repack, so a post with that slug should stay out
        // of browse results.
        var site = new CatalogSiteStub(posts) { Hypervisor = { "some-hypervisor-repack" } };
        var torbox = new TorBoxStub(TorBoxKey);
        var files = new FileHostStub();
        // Searches each PATH entry for aria2c or aria2c.exe and takes the first file that exists.
        // If none is found, every Store test fails here.
        var aria2 = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .SelectMany(dir => new[] { Path.Combine(dir, "aria2c"), Path.Combine(dir, "aria2c.exe") }).FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("aria2c is needed for the Store tests (Debian: apt-get install aria2).");
        // Each public host name is mapped to a stub address, and three host names share the one
        // file stub. A 200 ms tick keeps the polling loops short.
        var kit = await KitHost.StartAsync(["store"], new Dictionary<string, string?>
        {
            ["Store:Endpoints:fitgirl-repacks.site"] = site.Address.AbsoluteUri,
            ["Store:Endpoints:torbox.app"] = torbox.Address.AbsoluteUri,
            ["Store:Endpoints:pixeldrain.com"] = files.Address.AbsoluteUri,
            ["Store:Endpoints:fuckingfast.co"] = files.Address.AbsoluteUri,
            ["Store:Endpoints:filecrypt.cc"] = files.Address.AbsoluteUri,
            ["Store:Aria2"] = aria2,
            ["Store:TickMilliseconds"] = "200"
        });
        var downloads = Directory.CreateDirectory(Path.Combine(kit.Root, "Downloads")).FullName;
        var store = new StoreKit { Kit = kit, Site = site, TorBox = torbox, Files = files, Downloads = downloads };
        store._service = kit.Services.GetRequiredService<CartridgeStoreService>();
        // Awaited here because preview only registers the service.
        await store._service.StartAsync(CancellationToken.None);
        // The second DownloadSettings value is 2 here. The queue test lowers it to 1 to get a
        // single transfer slot.
        Assert.True((await store.SendAsync(new CartridgeRequest(1, "download.settings", Downloads: new DownloadSettings(downloads, 2)))).Success);
        // Returns only after the catalogue holds entries. If every post is hidden or none is
        // given, StoreTotal stays 0 and this times out after a minute.
        await store.UntilAsync("store.status", reply => reply.Code == "store_ready" && reply.StoreTotal > 0);
        return store;
    }

    public Task<CartridgeReply> SendAsync(CartridgeRequest request) => Kit.SendAsync(request);

    /// <summary>Repeats an operation until its reply passes, for at most a minute.</summary>
    public async Task<CartridgeReply> UntilAsync(string operation, Func<CartridgeReply, bool> done)
    {
        // The reply is tested before the deadline, so at least one request is always sent. The
        // timeout message carries the last reply's code and message.
        var until = DateTime.UtcNow.AddMinutes(1);
        while (true)
        {
            var reply = await SendAsync(new CartridgeRequest(1, operation));
            if (done(reply)) return reply;
            if (DateTime.UtcNow > until) throw new TimeoutException(operation + ": " + reply.Code + " " + reply.Message);
            await Task.Delay(100);
        }
    }

    /// <summary>Follows one job in download.list until it passes; every state seen is collected.</summary>
    public async Task<DownloadJob> JobAsync(string id, Func<DownloadJob, bool> done, List<string>? states = null)
    {
        DownloadJob job = null!;
        await UntilAsync("download.list", reply =>
        {
            // Asserting success on every poll fails the test at the first failing reply instead of
            // waiting out the minute. Single throws if the job is missing or listed twice.
            Assert.True(reply.Success, reply.Code + " " + reply.Message);
            job = reply.Downloads!.Single(j => j.Id == id);
            // Each poll adds one entry, so a state seen on several polls appears several times.
            states?.Add(job.State);
            return done(job);
        });
        return job;
    }

    public async Task<DownloadJob> EnqueueAsync(long storeId, string source)
    {
        var reply = await SendAsync(new CartridgeRequest(1, "download.enqueue", StoreId: storeId, Source: source));
        Assert.True(reply.Success, reply.Code + " " + reply.Message);
        // Expects the enqueue reply to list exactly one job, the new one.
        return reply.Downloads!.Single();
    }

    /// <summary>
    /// Builds a post body with a title, cover image, genres line, a mirror list of HTML-encoded
    /// links and a description block. The day sets the publish time, so a larger day gives a later
    /// post.
    /// </summary>
    public static StubPost Post(long id, string slug, string title, string genres, int day, params string[] sources) =>
        new(id, slug, title, $"""
            <h3><strong>{title}</strong></h3>
            <p><img src="https://i1.imageban.ru/out/{slug}.jpg"></p>
            <p>Genres/Tags: {genres}<br>Languages: ENG/MULTI9</p>
            <h3>Download Mirrors</h3><ul>{string.Concat(sources.Select(s => $"<li><a href=\"{System.Net.WebUtility.HtmlEncode(s)}\">mirror</a></li>"))}</ul>
            <div class="su-spoiler-title">Game Description</div><div class="su-spoiler-content"><p>All about {title}.</p></div>
            """, new DateTimeOffset(2025, 3, day, 12, 0, 0, TimeSpan.Zero));

    public async ValueTask DisposeAsync()
    {
        // The store service is stopped before the host is disposed, and the stubs go last.
        await _service.StopAsync(CancellationToken.None);
        await Kit.DisposeAsync();
        await Site.DisposeAsync();
        await TorBox.DisposeAsync();
        await Files.DisposeAsync();
    }
}
