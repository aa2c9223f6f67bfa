/*
 * Private records pairing a token and an expiry time with the details of operations awaiting
 * confirmation.
 */
using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
    private sealed record PendingRestore(string Token, string GameId, string BackupId, string ManifestGame, int ChangedItems,
        DateTimeOffset ExpiresUtc, string ProfileId);

    /// <summary>
    /// Games is an array, so the record's generated equality compares it by reference, not by its
    /// contents.
    /// </summary>
    private sealed record PendingExit(string Token, string Operation, string ProfileId, string SessionId, string[] Games, DateTimeOffset Expires);

    private sealed record PendingProfile(string Token, string From, string To, string[] Games, string Session, DateTimeOffset Expires);
}
