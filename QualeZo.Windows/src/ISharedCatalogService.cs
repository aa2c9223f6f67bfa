/*
 * Defines a shared catalog that is configured with an endpoint, synced, refreshed and applied to
 * games' library information.
 */
using LorroVel;

namespace QualeZo.Windows;

public interface ISharedCatalogService
{
    bool Enabled { get; }
    string Message { get; }
    void RequestRefresh();
    void Configure(string endpoint);
    Task SyncAsync(CancellationToken ct, bool syncLibrary = true);
    void SyncLibraryInformation();
    bool ApplyLibraryInformation(Game game);
    /// <summary>
    /// By default every hub request completes at once with a failed reply coded hub_unavailable and
    /// all other fields null.
    /// </summary>
    Task<CartridgeReply> HandleHubAsync(CartridgeRequest request, CancellationToken ct) =>
        Task.FromResult(new CartridgeReply(false, "hub_unavailable",
            null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null, null));
}
