/*
 * Computes where the cartridge keeps its data and program files. When a
 * CartridgeApplicationBinding is current, its roots are used; otherwise the paths fall back to
 * legacy install locations. Every property is recomputed on each access, so a binding that appears
 * later is picked up.
 */
namespace LorroVel
{
    public static class CartridgePaths
    {
        private static string LegacyDataRoot
        {
            get
            {
                // The preview override is honoured only on non-alpha installations, is ignored
                // when empty, and is turned into an absolute path.
                if (!RalnodorInstallation.Current.IsAlpha)
                {
                    var preview = Environment.GetEnvironmentVariable(
                        "QUALEZO_CARTRIDGE_PREVIEW_ROOT");
                    if (!string.IsNullOrEmpty(preview))
                        return Path.GetFullPath(preview);
                }
                return RalnodorInstallation.Current.DeviceRoot;
            }
        }

        public static string DataRoot =>
            CartridgeApplicationBinding.Current?.DataRoot ?? LegacyDataRoot;
        public static string ApplicationRoot =>
            CartridgeApplicationBinding.Current?.ApplicationRoot ?? AppContext.BaseDirectory;

        /// <summary>
        /// Without a binding, legacyPath is returned unchanged and packageId and relativePath are
        /// ignored.
        /// </summary>
        public static string ProgramFile(string packageId, string relativePath, string legacyPath)
        {
            var binding = CartridgeApplicationBinding.Current;
            return binding is null
                ? legacyPath
                : binding.Context.ResolveProgramFile(packageId, relativePath);
        }

        /// <summary>
        /// Catalog and Metadata sit under CartridgeRuntimeData.Root(DataRoot), while the other
        /// files sit directly in DataRoot.
        /// </summary>
        public static string Catalog => Path.Combine(
            CartridgeRuntimeData.Root(DataRoot), "catalog.sqlite");
        public static string Journal => Path.Combine(DataRoot, "sessions.sqlite");
        public static string Profiles => Path.Combine(DataRoot, "profiles.sqlite");
        public static string ActiveProfile => Path.Combine(DataRoot, "active-profile.json");
        public static string ActionJournal => Path.Combine(DataRoot, "actions.sqlite");
        public static string Metadata => Path.Combine(CartridgeRuntimeData.Root(DataRoot), "metadata");
        public static string DisplaySelection => Path.Combine(DataRoot, "display.json");
        public static string WindowModeSelection => Path.Combine(DataRoot, "window-mode.json");
        public static string LifecycleSettings => Path.Combine(DataRoot, "lifecycle-settings.json");
    }
}
