using System.Text.Json;
using LorroVel;

namespace QualeZo.Windows;

public interface ICartridgeStoreService
{
    /// <summary>
    /// Cartridge is the game engine and its library. Kit adds the extensions it is ready for
    /// before delegating; Cartridge documents never hold apps, tools, wallpapers, or Scripts.
    /// </summary>
    Task<CartridgeReply> HandleAsync(CartridgeRequest request, CancellationToken ct);
    /// <summary>
    /// Reports whether this id must not be offered or launched as a game.
    /// </summary>
    bool BlocksGame(string id);
    /// <summary>
    /// Returns whether the game was changed by library information.
    /// </summary>
    bool ApplyLibraryInformation(Game game);
}
