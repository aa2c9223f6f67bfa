using HubStandIn;
using LorroVel;
using LorroVel.ModuleContracts;
using LorroVel.Sharing;
using Microsoft.Extensions.DependencyInjection;
using QualeZo.Windows;

namespace Kit.Tests;

[Collection(KitHostCollection.Name)]
public sealed class SharingTests
{
    static SharingTests()
    {
        // Requests to anything but loopback go to a closed loopback port, so no test reaches an
        // outside host: the public metadata sources of local enrichment fail at once instead.
        using var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var closed = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpClient.DefaultProxy = new System.Net.WebProxy($"http://127.0.0.1:{closed}/", BypassOnLocal: true);
    }

    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 1, 2, 3];
    private static readonly string LibraryKey = new('a', 64);

    private static StoreEntry Entry(long id) =>
        new(id, "Spil " + id, $"https://{StoreLinks.StoreHost}/spil-{id}/", DateTimeOffset.UtcNow,
            Description: "Beskrivelse", CoverUrl: $"https://{StoreLinks.StoreHost}/cover-{id}.jpg");

    /// <summary>A library game with a chosen cover, written where the host's GameCatalog reads it.</summary>
    private static void AddGame(string root)
    {
        new GameCatalog(Path.Combine(root, "catalog.sqlite")).Upsert(
            new Game("g1", "Testspil", "manual", "", Path.Combine(root, "games", "g1"), "g1.exe", true, null, "none"));
        Directory.CreateDirectory(Path.Combine(root, "metadata"));
        File.WriteAllBytes(GameMetadataStore.CustomArtworkPath("g1", true, Path.Combine(root, "metadata")), Png);
    }

    private static Task<CartridgeModuleStatus> Readiness(KitHost kit) =>
        new SharingModuleEntryPoint().ReadinessAsync(kit.Services, CancellationToken.None).AsTask();

    // DPAPI keeps the library key only on Windows; off Windows the test hands the service its key
    // through SharedCatalogService's libraryKey parameter, otherwise the module's registration stands.
    private static void LibraryKeyOffWindows(IServiceCollection services)
    {
        if (OperatingSystem.IsWindows()) return;
        var root = CartridgePaths.DataRoot;
        services.AddSingleton(p => new SharedCatalogService(p.GetRequiredService<StoreCatalog>(),
            p.GetRequiredService<GameCatalog>(), new HttpClient(), () => LibraryKey, root));
    }

    [Fact]
    public async Task HubConfigureAndRefreshOverThePipeSyncCatalogueAndUploadLibrary()
    {
        await using var kit = await KitHost.StartAsync([CartridgeModules.Sharing], preview: false,
            prepare: AddGame, services: LibraryKeyOffWindows);
        using var hub = new HubStub(Path.Combine(kit.Root, "hub"));
        hub.Catalog.Publish([Entry(1), Entry(2)]);
        hub.Catalog.Ranking(new StoreRanking("week", $"https://{StoreLinks.StoreHost}/top/", [Entry(1).Url], DateTimeOffset.UtcNow));
        Assert.Equal(CartridgeModuleReadiness.SetupRequired, (await Readiness(kit)).State);

        var configured = await kit.SendAsync(new CartridgeRequest(1, "hub.configure", Source: hub.Endpoint.AbsoluteUri));
        Assert.True(configured.Success);
        Assert.Equal("hub_enabled", configured.Code);
        Assert.Equal(hub.Endpoint.AbsoluteUri, configured.Hub!.Endpoint);
        Assert.True((await kit.SendAsync(new CartridgeRequest(1, "hub.refresh"))).Success);

        var store = kit.Services.GetRequiredService<StoreCatalog>();
        var scope = LibraryCatalog.Scope(LibraryKey)!;
        var gameKey = LibraryCatalog.Hash("g1");
        await Poll.Until(() => store.Count == 2 && hub.Library.Artwork(scope, gameKey).Length > 0, "catalogue and library upload");
        Assert.Equal(new Uri(hub.Endpoint, "api/v1/covers/1").AbsoluteUri, store.Find(1)!.CoverUrl);
        Assert.Equal(hub.Catalog.FeedState().Revision, store.RemoteCheckpoint()!.Revision);
        Assert.Equal("week", Assert.Single(store.Rankings()).Period);
        Assert.Equal("Testspil", Assert.Single(hub.Library.All(scope)).Game.Title);
        Assert.Contains(hub.Library.Artwork(scope, gameKey), a => a.Key == LibraryCatalog.Hash("selected-cover"));
        Assert.Equal(CartridgeModuleReadiness.Ready, (await Readiness(kit)).State);

        // A new hub entry is fetched from the stored checkpoint, not by replaying the feed.
        var before = store.RemoteCheckpoint()!.Revision;
        hub.Catalog.Publish([Entry(3)]);
        await kit.SendAsync(new CartridgeRequest(1, "hub.refresh"));
        await Poll.Until(() => store.Find(3) is not null, "the new entry");
        Assert.Contains(hub.Requests, r => r.StartsWith($"GET /api/v1/catalog/changes?after={before}&", StringComparison.Ordinal));
    }

    [Fact]
    public async Task WithoutHubLocalEnrichmentKeepsLibraryAndArtworkLocally()
    {
        await using var kit = await KitHost.StartAsync([CartridgeModules.Sharing], preview: false, prepare: AddGame);
        var root = kit.Root;
        CartridgeReply status = null!;
        await Poll.Until(async () => (status = await kit.SendAsync(new CartridgeRequest(1, "hub.status"))).Message!.Contains("data gemmes lokalt"),
            "the local pass");
        Assert.Equal("hub_local", status.Code);
        Assert.False(status.Hub!.Enabled);
        // The public sources cannot be reached from the test, so they are named as unavailable,
        // and the game still gets the information of its own library entry.
        Assert.Contains("Utilgængelige kilder", status.Message);
        Assert.NotNull(GameMetadataStore.Load("g1", Path.Combine(root, "metadata"))?.Information);
        var scope = LibraryCatalog.Hash("local");
        var library = new LibraryCatalog(root);
        Assert.Equal("Testspil", Assert.Single(library.All(scope)).Game.Title);
        Assert.Contains(library.Artwork(scope, LibraryCatalog.Hash("g1")), a => a.Key == LibraryCatalog.Hash("selected-cover"));
    }

    [Fact]
    public void CatalogMaintenanceCommandSyncsTheCatalogueFromTheHub()
    {
        var root = Directory.CreateTempSubdirectory("kit-").FullName;
        var previous = Environment.GetEnvironmentVariable("QUALEZO_CARTRIDGE_PREVIEW_ROOT");
        try
        {
            using var hub = new HubStub(Path.Combine(root, "hub"));
            hub.Catalog.Publish([Entry(1), Entry(2)]);
            Environment.SetEnvironmentVariable("QUALEZO_CARTRIDGE_PREVIEW_ROOT", root);
            LorroVel.PackagePaths.Write(Path.Combine(root, "shared-catalog.json"), new SharedCatalogSettings(hub.Endpoint.AbsoluteUri));

            var code = CatalogMaintenanceCommand.Run();

            // Off Windows the DPAPI library key is missing, so the run ends after the catalogue
            // with the "could not finish" exit code.
            Assert.Equal(OperatingSystem.IsWindows() ? 0 : 1, code);
            Assert.Equal(2, new StoreCatalog(root).Count);
            Assert.Contains("GET /api/v1/catalog/state", hub.Requests);
        }
        finally
        {
            Environment.SetEnvironmentVariable("QUALEZO_CARTRIDGE_PREVIEW_ROOT", previous);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
