/*
 * Blocks installation changes while a device reports active work, throwing the BlockReason text as
 * an InvalidOperationException; Exists checks the path with PlaythroughLibrary first, and Count
 * wraps Scalar.
 */
using Microsoft.Data.Sqlite;

namespace LorroVel;

/// <summary>Detects active work prior to installation changes.</summary>
public static partial class InstallationQuiescence
{
    public static void RequireIdle(string device)
    {
        var reason = BlockReason(device);
        if (reason is not null) throw new InvalidOperationException(reason);
    }

    private static bool Exists(string path)
    {
        PlaythroughLibrary.CheckPath(path);
        return File.Exists(path);
    }

    private static long Count(string path, string sql) => Scalar(path, sql);
}
