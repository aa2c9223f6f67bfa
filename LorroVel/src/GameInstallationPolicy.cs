/*
 * Recognises operation names, command-line options and stored states that belong to retired
 * install, update and uninstall work, and builds the shared failed reply that refuses them.
 */
namespace LorroVel;

/// <summary>Shared refusal for retired local package installation and cleanup capabilities.</summary>
public static class GameInstallationPolicy {
    public const string Code = "game_installation_retired";
    public const string Message = "Cartridge henter spilfiler, men installerer, opdaterer og afinstallerer ikke spil. Åbn mappen, installér selv, og registrér spillets startfil i biblioteket.";
    /// <summary>
    /// Prefix matches are ordinal and case-sensitive. For example, "game.updates.check" is rejected
    /// but "game.updates" is not, because the trailing dot is part of the prefix. Only
    /// "download.verify" must match exactly.
    /// </summary>
    public static bool Rejects(string operation) => operation.StartsWith("game.install", StringComparison.Ordinal) || operation.StartsWith("game.uninstall", StringComparison.Ordinal) || operation.StartsWith("game.updates.", StringComparison.Ordinal) || operation.StartsWith("download.install", StringComparison.Ordinal) || operation == "download.verify";
    public static bool RejectsCommandLine(string option) => option is "--installation-broker" or "--installation-broker-ready" or "--installation-job" or "--patch-job";
    /// <summary>
    /// Stored states that have to be looked at before the record is treated as settled.
    /// </summary>
    public static bool NeedsLegacyReview(string state) => state is "preparing" or "verifying" or "extracting" or "installing" or "cancelling" or "discovering_saves" or "uninstalling" or "cleaning" or "recovery" or "unknown" or "retry";
    /// <summary>
    /// The reply carries false, the shared code and the message, with a null fourth argument.
    /// </summary>
    public static CartridgeReply Rejection() => new(false, Code, Message, null);
}
