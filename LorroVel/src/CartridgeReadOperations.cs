/*
 * Classifies operation names: player-data reads are the listed save, profile, group and settings
 * queries, and local reads add the two status checks.
 */
using Microsoft.Data.Sqlite;

namespace LorroVel;

public static class CartridgeReadOperations
{
    public static bool IsLocalRead(string operation) => operation is "setup.status" or "data.status" || IsPlayerDataRead(operation);
    public static bool IsPlayerDataRead(string operation) => operation is "game.saves.list" or "game.saves.current" or "profile.list" or "players.groups.list" or "profile.settings.get";
}
