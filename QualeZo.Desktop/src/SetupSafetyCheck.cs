using LorroVel;

namespace QualeZo.Desktop;

/// <summary>
/// Safety checks that take precedence over the setup wizard opening by itself.
/// </summary>
internal static class SetupSafetyCheck
{
    /// <summary>
    /// True while a controlled setup restart is pending in the data root: the restart hand-over
    /// has to finish, or be reviewed, before the wizard may offer choices again, so the window does
    /// not reopen it on its own.
    /// </summary>
    public static bool IsSafetyCheckRequired => CartridgeSetup.RestartPending(CartridgePaths.DataRoot);
}
