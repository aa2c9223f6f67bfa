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

    /// <summary>
    /// Opens read-only and without pooling, with a one-second busy timeout, so a locked database
    /// fails fast. The file handle is released on return.
    /// </summary>
    private static long Count(string path, string sql)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 1
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
