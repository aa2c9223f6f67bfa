/*
 * Checks versioned setup requests and sends each one on. Activation and restart go to the optional
 * Restart and ContinueRestart callbacks. All other allowed operations run HandleForeground on a
 * thread-pool task. If a callback is not assigned when its operation arrives, the reply is
 * setup_restart_unavailable. Snapshot builds one page of the profile list from the shared
 * CartridgeSetup.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeSetupBackend
{
    public const int ProfilePageSize = 64;
    private CartridgeSetup setup;
    private ICartridgeFolderAccess folders;

    public CartridgeSetupBackend(CartridgeSetup setup, ICartridgeFolderAccess folders)
    {
        this.setup = setup;
        this.folders = folders;
    }

    public Func<long, string, CancellationToken, Task<CartridgeReply>>? Restart { get; set; }
    public Func<long, string, CancellationToken, Task<CartridgeReply>>? ContinueRestart { get; set; }

    public Task<CartridgeReply> HandleAsync(CartridgeRequest request, CancellationToken ct)
    {
        if (request.Version != 1)
            return Task.FromResult(new CartridgeReply(false, "unsupported_version"));
        // Rebuilds the request using only the fields its operation allows, so any extra field set
        // on the incoming request makes the two unequal and the request is rejected; unknown
        // operations yield null.
        var expected = request.Operation switch
        {
            "setup.status" => new CartridgeRequest(1, request.Operation),
            "setup.profiles" => new CartridgeRequest(
                1, request.Operation, SetupProfileOffset: request.SetupProfileOffset),
            "setup.answer" => new CartridgeRequest(
                1, request.Operation, SetupAnswer: request.SetupAnswer),
            "setup.folder.open" or "setup.folder.connect" => new CartridgeRequest(
                1, request.Operation, SetupRevision: request.SetupRevision,
                FolderId: request.FolderId),
            "setup.activate" or "setup.restart" => new CartridgeRequest(
                1, request.Operation, SetupRevision: request.SetupRevision,
                ConfirmationId: request.ConfirmationId),
            _ => null
        };
        // A present offset must be in 0 to 25,000, and a null offset matches neither pattern and
        // passes.
        if (expected is null || request != expected
            || request.SetupProfileOffset is < 0 or > 25_000)
            return Task.FromResult(new CartridgeReply(false, "invalid_setup_request"));
        if (request.Operation == "setup.activate")
        {
            // A missing revision is passed to the callback as -1.
            return Restart is not null
                ? Restart(request.SetupRevision ?? -1, request.ConfirmationId!, ct)
                : Task.FromResult(new CartridgeReply(false, "setup_restart_unavailable",
                    "Valgene er gemt. Kontrolleret genstart er ikke tilgængelig i denne session."));
        }
        if (request.Operation == "setup.restart")
        {
            return ContinueRestart is not null
                ? ContinueRestart(request.SetupRevision ?? -1, request.ConfirmationId!, ct)
                : Task.FromResult(new CartridgeReply(false, "setup_restart_unavailable"));
        }
        return Task.Run(() => HandleForeground(request, ct), ct);
    }

    /// <summary>
    /// Example: with 150 profiles and offset 128, the page holds the last 22 profiles, while the
    /// reported total stays 150.
    /// </summary>
    private CartridgeSetupSnapshot Snapshot(CartridgeSetupState state, bool review, int offset)
    {
        var all = setup.ProfilesFor(state, review);
        return new(
            state,
            all.Skip(offset).Take(ProfilePageSize).ToArray(),
            all.Count,
            offset,
            setup.SuggestedPlayerRoot);
    }
}

public sealed record SetupProcessWitness(
    int Id, long StartedUtcTicks, string Executable, string Sha256);
