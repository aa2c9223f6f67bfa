namespace LorroVel;

public sealed partial class CartridgeSetupRestart
{
    private sealed partial class RestartLease
    {
        /// <summary>
        /// FileShare.None makes the lock file exclusive: a second process (or a second lease in
        /// this one) fails to open it instead of interleaving with the holder. The caller has
        /// already checked the path for links.
        /// </summary>
        private static FileStream OpenLock(string path) =>
            new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
}
