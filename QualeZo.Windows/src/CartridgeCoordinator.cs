/*
 * Wires a coordinator to its catalog, journal, save, runtime, display and optional store, archive
 * and player-data services. Construction ends by asking the journal to recover unfinished entries.
 * ContentAsync answers from the local catalog alone, and Dispose releases what the instance
 * created.
 */
using LorroVel;
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    private readonly GameCatalog _catalog;
    private readonly string _deviceRoot;
    private readonly SessionJournal _journal;
    private readonly ICartridgeSaves _saves;
    private readonly ICartridgeGameRuntime _runtime;
    private readonly ICartridgeDisplayCatalog _displays;
    private readonly PublicGameMetadataClient _metadata;
    /// <summary>
    /// True only when the constructor built the metadata client itself, so Dispose leaves a
    /// caller-supplied client for its owner.
    /// </summary>
    private readonly bool _ownsMetadata;
    private readonly ArchiveLibrary? _archives;
    private readonly ICartridgeStoreService? _storeService;
    private readonly PlayerDataReads? _playerReads;
    private readonly PlayerDataProfiles? _playerProfiles;
    private readonly WebGameArtworkClient _webArtwork = new();
    /// <summary>
    /// Initial and maximum count of one lets at most one holder in at a time.
    /// </summary>
    private readonly SemaphoreSlim _effects = new(1, 1);
    private readonly object _stateGate = new();
    private readonly Dictionary<string, (Game Game, CartridgeProfile Profile)> _exitBackups = [];
    private ActiveSession? _active;
    private PendingRestore? _pendingRestore;
    private PendingExit? _pendingExit;
    private DateTimeOffset _exitPreparedUntil;
    private PendingProfile? _pendingProfile;

    public CartridgeCoordinator(GameCatalog catalog, SessionJournal journal, ICartridgeSaves saves, ICartridgeGameRuntime runtime, ICartridgeDisplayCatalog displays, PublicGameMetadataClient? metadata = null, ArchiveLibrary? archives = null, ICartridgeStoreService? storeService = null, PlayerDataReads? playerReads = null, PlayerDataProfiles? playerProfiles = null, CartridgeSetup? setup = null)
    {
        _catalog = catalog;
        // If setup or its DeviceRoot is null, the catalog's data root is used.
        _deviceRoot = setup?.DeviceRoot ?? catalog.DataRoot;
        _journal = journal;
        _saves = saves;
        _runtime = runtime;
        _displays = displays;
        _metadata = metadata ?? new PublicGameMetadataClient(null);
        _ownsMetadata = metadata is null;
        _archives = archives;
        _storeService = storeService;
        _playerReads = playerReads;
        _playerProfiles = playerProfiles;
        // Runs after every field is assigned, so each new coordinator starts with the journal's
        // recovery.
        _journal.RecoverUnfinished();
    }

    /// <summary>
    /// Replies synchronously after a cancellation check: an unknown game id fails with
    /// game_not_found, and any found game succeeds with content_local.
    /// </summary>
    private Task<CartridgeReply> ContentAsync(CartridgeRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return FindGame(request.GameId) is null
            ? Task.FromResult(new CartridgeReply(false, "game_not_found"))
            : Task.FromResult(new CartridgeReply(true, "content_local"));
    }

    public void Dispose()
    {
        _effects.Dispose();
        _webArtwork.Dispose();
        if (_ownsMetadata) _metadata.Dispose();
    }

}
