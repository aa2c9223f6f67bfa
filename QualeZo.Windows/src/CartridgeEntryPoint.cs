/*
 * Handles the --open-cartridge switch, matched ignoring case. Open shows setup instead when setup
 * is still required; otherwise it opens the launcher with no target and records the action in the
 * journal.
 */
using LorroVel;

namespace QualeZo.Windows;

internal sealed class CartridgeEntryPoint(
    Func<bool> setupRequired,
    Action showSetup,
    ICartridgeLauncher launcher,
    CartridgeActionJournal journal)
{
    internal const string Argument = "--open-cartridge";

    internal static bool Requested(string[] args) =>
        args.Contains(Argument, StringComparer.OrdinalIgnoreCase);

    internal void Open()
    {
        if (setupRequired()) { showSetup(); return; }
        var action = journal.Begin("cartridge_entry_open");
        launcher.Open(null);
        journal.Complete(action, true);
    }
}
