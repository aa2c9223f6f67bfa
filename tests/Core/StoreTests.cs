using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using LorroVel;

namespace Kit.Tests.Core;

public sealed class StoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("kit-store-").FullName;
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly Uri Loopback = new("http://127.0.0.1:9/");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Answers every request in-process, so no test opens a connection.</summary>
    private sealed class Stub(Func<Uri, (HttpStatusCode Code, string Body)> answer) : HttpMessageHandler
    {
        public List<Uri> Seen { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen.Add(request.RequestUri!);
            var (code, body) = answer(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body), RequestMessage = request });
        }
    }

    private static string Url(string slug) => StoreLinks.Page("https://fitgirl-repacks.site/" + slug).AbsoluteUri;

    private static StoreEntry Post(long id, string title, string slug, string genres, int day) =>
        StorePresentation.Enrich(new StoreEntry(id, title, Url(slug), Now.AddDays(day), PublishedUtc: Now.AddDays(day)), $"""
            <h3><strong>{title}<span>, v1.0</span></strong></h3>
            <p><img src="https://i1.imageban.ru/out/{slug}.jpg"></p>
            <p>Genres/Tags: {genres}<br>Languages: ENG/MULTI9</p>
            <h3>Download Mirrors</h3><ul>
            <li><a href="https://filecrypt.cc/Container/AB{id}CD.html">DataNodes</a></li>
            <li><a href="magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef0123456{id}&amp;dn={slug}">magnet</a></li>
            <li><a href="https://1337x.to/torrent/{id}">1337x</a></li></ul>
            <div class="su-spoiler-title">Game Description</div><div class="su-spoiler-content"><p>All about {title}.</p></div>
            <h3>Game Updates</h3><a href="https://fuckingfast.co/patch{id}">patch</a>
            """);

    private static string MetacriticPage(string name, int score) => $$$"""
        <html><script type="application/ld+json">{"@context":"https://schema.org","@type":"VideoGame","name":"{{{name}}}",
        "description":"A game.","datePublished":"2017-02-24","gamePlatform":["Nintendo Switch","PC"],"genre":"Metroidvania",
        "publisher":[{"@type":"Organization","name":"Team Cherry"}],"aggregateRating":{"@type":"AggregateRating","ratingValue":"{{{score}}}","bestRating":"100"},
        "review":[{"@type":"Review","url":"https://critics.example/hk","datePublished":"2017-03-01","reviewBody":"Superb.",
        "author":{"@type":"Person","name":"Ann"},"publisher":{"@type":"Organization","name":"PC Weekly"},"reviewRating":{"ratingValue":90}}]}</script></html>
        """;

    // Catalogue posts parsed from store pages are stored, found by full-text search, browsed by
    // genre and weekly ranking (hypervisor and non-game posts hidden), and exported as a change feed.
    [Fact]
    public void Store_catalogue_from_posts_is_searched_browsed_and_fed()
    {
        var elden = Post(1, "Elden Ring – Deluxe Edition", "elden-ring", "Action, RPG", 1);
        Assert.Equal("https://i1.imageban.ru/out/elden-ring.jpg", elden.CoverUrl);
        Assert.Equal(new[] { "Action", "RPG" }, elden.Genres);
        Assert.Equal(new[] { "https://filecrypt.cc/Container/AB1CD.html", "magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234561&dn=elden-ring" }, elden.Sources);
        Assert.Equal("All about Elden Ring – Deluxe Edition.", elden.Description);
        Assert.Equal("Elden Ring – Deluxe Edition", elden.CanonicalTitle);

        var catalog = new StoreCatalog(_root);
        var notGame = new StoreEntry(4, "Updates Digest", Url("digest"), Now);
        catalog.Batch([elden, Post(2, "Hollow Knight", "hollow-knight", "Metroidvania", 2), Post(3, "Denuvo Game (Hypervisor)", "denuvo-game", "Action", 3),
            StorePresentation.Enrich(notGame, "<p>Nothing here.</p>")]);
        catalog.Ranking(new("week", Url(""), StorePresentation.Popular("""
            <h2>Most Popular Repacks of the Week</h2><div><a href="https://fitgirl-repacks.site/hollow-knight/" title="Hollow Knight">x</a>
            <a href="https://fitgirl-repacks.site/elden-ring">Elden Ring</a></div></div>
            """, "week").Select(p => p.Url).ToArray(), Now));

        Assert.Equal(2, catalog.Count);
        Assert.Equal(new[] { 1L }, catalog.Search("ring deluxe").Select(e => e.Id));
        Assert.Equal(new[] { 2L }, catalog.Browse(genre: "metroidvania").Entries.Select(e => e.Id));
        var week = catalog.Browse(period: "week", sort: "popular");
        Assert.Equal(new[] { 2L, 1L }, week.Entries.Select(e => e.Id));
        Assert.Equal(new[] { "Action", "Metroidvania", "RPG" }, week.Options.Genres);
        Assert.Equal(new[] { 2L, 1L }, week.Featured.Select(e => e.Id));
        Assert.Equal(new[] { 2L, 1L }, catalog.Browse().Entries.Select(e => e.Id)); // newest first
        catalog.Hypervisors([Url("hollow-knight")]);
        Assert.Equal(new[] { 1L }, catalog.VisibleEntries().Select(e => e.Id));

        catalog.Publish(catalog.Entries());
        var state = catalog.FeedState();
        var feed = catalog.Feed(0, state.Revision);
        Assert.True(feed.Complete);
        Assert.Equal(4, feed.Entries!.Length);
        catalog.Publish(catalog.Entries()); // unchanged posts take no new revision
        Assert.Equal(state.Revision, catalog.FeedState().Revision);
        catalog.Publish([elden with { Version = "v1.1", LibraryInstalled = true }]);
        var changed = catalog.Feed(state.Revision, catalog.FeedState().Revision);
        Assert.Equal("v1.1", Assert.Single(changed.Entries!).Version);
        Assert.False(changed.Entries![0].LibraryInstalled);
        Assert.Equal(state.Epoch, catalog.FeedState().Epoch);
    }

    // The LaunchBox import, the store post and the Metacritic page merge into one game in
    // information.sqlite; the result is kept per game in the metadata store.
    [Fact]
    public async Task Metadata_from_launchbox_post_and_metacritic_merge_into_the_metadata_store()
    {
        var zip = Path.Combine(_root, "Metadata.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("Metadata.xml").Open()))
            writer.Write("""
                <LaunchBox>
                <Game><DatabaseID>7</DatabaseID><Name>Hollow Knight</Name><Platform>Windows</Platform><ReleaseDate>2017-02-24</ReleaseDate>
                <Developer>Team Cherry</Developer><Publisher>Team Cherry</Publisher><Genres>Action; Platform</Genres><Overview>Bugs.</Overview>
                <VideoURL>https://www.youtube.com/watch?v=UAO2urG23S4</VideoURL><WikipediaURL>https://evil.example/wiki</WikipediaURL></Game>
                <GameAlternateName><DatabaseID>7</DatabaseID><AlternateName>HK</AlternateName></GameAlternateName>
                <Game><DatabaseID>8</DatabaseID><Name>Hollow Knight</Name><Platform>Nintendo Switch</Platform></Game>
                </LaunchBox>
                """);
        var information = new MetadataCatalog(_root);
        Assert.Equal(1, LaunchBoxMetadata.Import(zip, information));

        var http = new Stub(uri => uri.Host switch
        {
            "en.wikipedia.org" => (HttpStatusCode.OK, """{"query":{"pages":{"-1":{"missing":""}}}}"""),
            "store.steampowered.com" => (HttpStatusCode.OK, """{"items":[]}"""),
            "127.0.0.1" when uri.AbsolutePath == "/game/hollow-knight/" => (HttpStatusCode.OK, MetacriticPage("Hollow Knight", 87)),
            _ => (HttpStatusCode.NotFound, "")
        });
        var failed = new List<string>();
        var metadata = new PublicGameInformation(new HttpClient(http), information, _ => null, failed.Add) { MetacriticRoot = Loopback };
        var post = new StoreEntry(11, "Hollow Knight v1.5", Url("hollow-knight"), Now, "Repack notes.", CoverUrl: "https://i1.imageban.ru/hk.jpg", CanonicalTitle: "Hollow Knight");

        var merged = await metadata.EnrichAsync(post, CancellationToken.None);

        Assert.Empty(failed);
        Assert.DoesNotContain(http.Seen, u => u.Host == "www.metacritic.com");
        Assert.Equal(("Hollow Knight", "Bugs.", new DateOnly(2017, 2, 24)), (merged.Title, merged.Description, merged.Released));
        Assert.Equal(new[] { "Team Cherry" }, merged.Developers);
        Assert.Equal((87, "PC", "http://127.0.0.1:9/game/hollow-knight/"), (merged.Metacritic, merged.ScorePlatform, merged.MetacriticUrl));
        Assert.Equal("Metacritic", merged.FieldSources!["metacritic"]);
        Assert.Equal(("PC Weekly", "Ann", 90), (merged.Reviews![0].Publication, merged.Reviews[0].Author, merged.Reviews[0].Score));
        Assert.Equal("https://i1.imageban.ru/hk.jpg", merged.CoverUrl);
        Assert.Equal("UAO2urG23S4", YouTubeTrailer.VideoId(merged.TrailerUrl));
        Assert.Contains("HK", merged.Aliases);
        Assert.False(merged.ExternalIds.ContainsKey("WikipediaUrl"));
        Assert.Equal(("7", "hollow-knight", "11"), (merged.ExternalIds["LaunchBox"], merged.ExternalIds["Metacritic"], merged.ExternalIds["FitGirl"]));
        Assert.Equal(merged.Id, information.ForPost(11)!.Id);
        Assert.True(information.Fresh(11, DateTimeOffset.UtcNow));

        // A second post of the same game reuses it through the shared LaunchBox id.
        var again = await metadata.EnrichAsync(post with { Id = 12, Title = "Hollow Knight GOTY" }, CancellationToken.None);
        Assert.Equal(merged.Id, again.Id);

        var store = Path.Combine(_root, "metadata");
        GameMetadataStore.Save(new GameMetadata("game-1", merged.Title, merged.Description, merged.Released!.Value.ToString("yyyy-MM-dd"), merged.Genres,
            post.Url, GameMetadataStore.ArtworkPath("game-1", store), Now, Information: merged, SelectedSource: new MetadataIdentity("LaunchBox", "7")), store);
        var loaded = GameMetadataStore.Load("game-1", store)!;
        Assert.Equal((merged.Id, 87, "7"), (loaded.Information!.Id, loaded.Information.Metacritic, loaded.SelectedSource!.Id));
        Assert.Null(GameMetadataStore.Load("game-2", store));
    }

    // Link rules shared by the store, the download queue and the backups.
    [Fact]
    public void Store_links_accept_only_store_pages_known_hosts_containers_and_magnets()
    {
        Assert.Equal("https://fitgirl-repacks.site/elden-ring/", StoreLinks.Page("https://fitgirl-repacks.site/elden-ring?x=1#c").AbsoluteUri);
        foreach (var bad in new[] { "http://fitgirl-repacks.site/a/", "https://fitgirl-repacks.site.evil.io/a/", "https://u@fitgirl-repacks.site/a/", "https://fitgirl-repacks.site:8443/a/", "elden-ring" })
            Assert.Throws<InvalidDataException>(() => StoreLinks.Page(bad));
        var catalog = new StoreCatalog(_root);
        Assert.Throws<InvalidDataException>(() => catalog.Link(new GameSource("g", 1, "https://example.com/elden-ring/")));
        Assert.Null(catalog.Source("g"));

        Assert.True(StoreLinks.Download("https://fuckingfast.co/abc#part1.rar"));
        Assert.True(StoreLinks.Download("https://cdn.gofile.io/d/x"));
        Assert.False(StoreLinks.Download("https://evilgofile.io/d/x"));
        Assert.False(StoreLinks.Download("http://datanodes.to/x"));
        Assert.True(DirectDownloadPolicy.SameProvider("https://gofile.io/d/1", "https://store3.gofile.io/dl/1"));
        Assert.False(DirectDownloadPolicy.SameProvider("https://gofile.io/d/1", "https://pixeldrain.com/u/1"));
        Assert.True(StoreLinks.Filecrypt("https://www.filecrypt.cc/Container/0A1B2C3D4E.html"));
        Assert.False(StoreLinks.Filecrypt("https://filecrypt.cc/Container/../x.html"));
        Assert.True(StoreLinks.Magnet("magnet:?dn=x&xt=urn:btih:CIQ2YJXJ5CNB7W4ZJL2QAQUYLLTDR7NJ&tr=udp"));
        Assert.False(StoreLinks.Magnet("magnet:?xt=urn:btih:1234"));
        Assert.Equal("Elden Ring – Deluxe\nv1", StoreLinks.Text("<b>Elden Ring &#8211; Deluxe</b><br/><script>x()</script>v1"));

        Assert.Equal("UAO2urG23S4", YouTubeTrailer.VideoId("UAO2urG23S4"));
        Assert.Equal("UAO2urG23S4", YouTubeTrailer.VideoId("https://youtu.be/UAO2urG23S4"));
        Assert.Equal("UAO2urG23S4", YouTubeTrailer.VideoId("https://www.youtube-nocookie.com/embed/UAO2urG23S4"));
        Assert.Null(YouTubeTrailer.VideoId("https://vimeo.com/UAO2urG23S4"));
        Assert.Null(YouTubeTrailer.VideoId("http://www.youtube.com/watch?v=UAO2urG23S4"));
    }

    // Metacritic: a known review link only gives the slug (the page is read under the configured
    // root, whatever the title says); a guessed slug must name the same game; an unknown page is no
    // failure, a broken one is.
    [Fact]
    public async Task Metacritic_lookup_trusts_known_links_checks_guesses_and_reports_failures()
    {
        var http = new Stub(uri => uri.AbsolutePath switch
        {
            "/game/hollow-knight/" => (HttpStatusCode.OK, MetacriticPage("Hollow Knight", 87)),
            "/game/silksong/" => (HttpStatusCode.OK, MetacriticPage("Hollow Knight", 87)),
            "/game/broken/" => (HttpStatusCode.InternalServerError, ""),
            _ when uri.Host == "en.wikipedia.org" => (HttpStatusCode.OK, """{"query":{"pages":{}}}"""),
            _ => (HttpStatusCode.NotFound, "")
        });
        var failed = new List<string>();
        var metadata = new PublicGameInformation(new HttpClient(http), new MetadataCatalog(_root), _ => null, failed.Add) { MetacriticRoot = Loopback };
        var selected = new MetadataContribution("Steam", "1", "HK", MetacriticUrl: "https://www.metacritic.com/game/hollow-knight/");

        var known = Assert.Single(await metadata.KeylessSupplementAsync(selected, CancellationToken.None));
        Assert.Equal(("Metacritic", "Hollow Knight", 87), (known.Provider, known.Title, known.Metacritic));
        Assert.Empty(await metadata.KeylessSupplementAsync(selected with { Title = "Silksong", MetacriticUrl = null }, CancellationToken.None));
        Assert.Empty(await metadata.KeylessSupplementAsync(selected with { Title = "Nowhere", MetacriticUrl = null }, CancellationToken.None));
        Assert.Empty(failed);
        Assert.Empty(await metadata.KeylessSupplementAsync(selected with { Title = "Broken", MetacriticUrl = null }, CancellationToken.None));
        Assert.Equal(new[] { "Metacritic" }, failed);
    }

    // A listing update without details keeps the stored description and mirrors; Filecrypt pages are
    // read from their form fields or the encrypted Click'n'Load pair, and only known hosts pass.
    [Fact]
    public async Task Partial_posts_keep_details_and_filecrypt_containers_resolve_to_known_hosts()
    {
        var catalog = new StoreCatalog(_root);
        var full = Post(5, "Hollow Knight", "hollow-knight", "Metroidvania", 0);
        catalog.Batch([full]);
        catalog.Batch([new StoreEntry(5, "Hollow Knight v1.5", full.Url, Now.AddDays(1))]);
        var kept = catalog.Find(5)!;
        Assert.Equal(("Hollow Knight v1.5", full.Description), (kept.Title, kept.Description));
        Assert.Equal(full.Sources, kept.Sources);

        var links = "https://fuckingfast.co/a1#hk.part1.rar\nhttp://datanodes.to/b1/hk.part1.rar";
        using var aes = Aes.Create();
        aes.Key = Convert.FromHexString("00112233445566778899aabbccddeeff");
        var plain = Encoding.UTF8.GetBytes(links);
        Array.Resize(ref plain, (plain.Length + 15) / 16 * 16);
        var crypted = Convert.ToBase64String(aes.EncryptCbc(plain, aes.Key, PaddingMode.None)).Replace('+', ' ');
        var http = new Stub(uri => (HttpStatusCode.OK, uri.AbsolutePath.Contains("PLAIN")
            ? """<input name="urls" value="https://pixeldrain.com/u/1"><input name="passwords" value="fitgirl">"""
            : $$"""<input name="urls" value=""><INPUT TYPE="hidden" NAME="jk" VALUE="function f(){ return &#39;00112233445566778899aabbccddeeff&#39;;}"><input name="crypted" value="{{crypted}}">"""));
        var client = new FilecryptResolverClient(new HttpClient(http));

        var resolved = (await client.TryResolvePackageAsync("https://filecrypt.cc/Container/PLAIN1.html", CancellationToken.None))!;
        Assert.Equal(("https://pixeldrain.com/u/1", "fitgirl"), (Assert.Single(resolved.Links), resolved.Password));
        Assert.Equal(new[] { "https://fuckingfast.co/a1#hk.part1.rar", "https://datanodes.to/b1/hk.part1.rar" },
            await client.TryResolveAsync("https://filecrypt.cc/Container/CNL1.html", CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => client.TryResolveAsync("https://example.com/Container/CNL1.html", CancellationToken.None));
        Assert.Throws<InvalidDataException>(() => FilecryptLinkResolver.Decode("https://1337x.to/torrent/1", null, null));
        Assert.Equal(new[] { "https://fuckingfast.co/a1" }, FilecryptLinkResolver.SelectMirror(["https://datanodes.to/b1", "https://fuckingfast.co/a1"],
            [new("hk.part1.rar", "datanodes.to"), new("hk.part1.rar", "fuckingfast.co")]));
    }
}
