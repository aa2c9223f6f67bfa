/*
 * Reports installation activity when either named mutex can be opened, or when opening one is
 * denied, since denial means it exists.
 */
using System.Security;
using System.Threading;

namespace LorroVel;

public static class LegacyGameInstallationGuard
{
    public const string JobName = @"QualeZo.Installation.Active", WorkerName = @"QualeZo.Installation.Worker";
    public static bool Active()
    {
        foreach (var name in new[] { JobName, WorkerName })
            try { if (Mutex.TryOpenExisting(name, out var mutex)) { mutex.Dispose(); return true; } }
            catch (UnauthorizedAccessException) { return true; }
        return false;
    }
}
