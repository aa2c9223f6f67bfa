using Microsoft.Data.Sqlite;

namespace LorroVel;

public static partial class InstallationQuiescence
{
    /// <summary>
    /// Actions are short commands (open, close, power, display). An action still in 'intent' after
    /// this long was cut off by a crash and no longer counts as running.
    /// </summary>
    private static readonly TimeSpan ActionWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Returns why the device root is not idle, or null when nothing is running: a controlled
    /// setup restart that has not finished, a game session that has not ended (or a side effect
    /// of one still in progress), or a recent action that has not completed. A journal that
    /// cannot be read in time counts as busy.
    /// </summary>
    public static string? BlockReason(string deviceRoot)
    {
        try
        {
            if (CartridgeSetup.RestartPending(deviceRoot))
                return "En kontrolleret genstart af Cartridge er i gang. Vent, til den er afsluttet.";
            var sessions = Path.Combine(deviceRoot, "sessions.sqlite");
            if (Exists(sessions))
            {
                // The terminal states match SessionJournal.SetState; everything else is a session
                // that still runs or is being finished.
                if (Table(sessions, "sessions") && Count(sessions,
                    "SELECT EXISTS(SELECT 1 FROM sessions WHERE state NOT IN ('completed','failed','unknown','unknown_acknowledged'))") != 0)
                    return "Et spil kører eller afsluttes stadig. Luk spillet først.";
                if (Table(sessions, "effects") && Count(sessions,
                    "SELECT EXISTS(SELECT 1 FROM effects WHERE state='intent')") != 0)
                    return "Cartridge gemmer eller gendanner stadig spildata. Vent et øjeblik.";
            }
            var actions = Path.Combine(deviceRoot, "actions.sqlite");
            if (Exists(actions) && Table(actions, "actions") && CountRecentActions(actions) != 0)
                return "Cartridge udfører stadig en handling. Prøv igen om et øjeblik.";
            return null;
        }
        catch (SqliteException)
        {
            return "Cartridges journal er optaget. Prøv igen om et øjeblik.";
        }
    }

    /// <summary>A journal file that was created but never given its table holds no work.</summary>
    private static bool Table(string path, string name) =>
        Scalar(path, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name", ("$name", name)) != 0;

    private static long CountRecentActions(string path) =>
        // started_utc is written as round-trip UTC text, so text order is time order.
        Scalar(path, "SELECT EXISTS(SELECT 1 FROM actions WHERE state='intent' AND started_utc >= $since)",
            ("$since", (DateTimeOffset.UtcNow - ActionWindow).ToString("O")));

    /// <summary>
    /// Opens read-only and without pooling, with a one-second busy timeout, so a locked database
    /// fails fast. The file handle is released on return.
    /// </summary>
    private static long Scalar(string path, string sql, params (string Name, object Value)[] values)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 1
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value);
        return Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
