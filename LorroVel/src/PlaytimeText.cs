/*
 * Formats playtime and last-played values as Danish text for the details shown for a saved-game
 * choice.
 */
using System;

namespace LorroVel;

public static class PlaytimeText
{
    public static string Duration(long seconds)
    {
        // Negative input is clamped to zero and seconds are floored to whole minutes, so 3725
        // seconds gives 62 minutes, shown as "1 t. 2 min.".
        long minutes = Math.Max(0, seconds) / 60;
        return minutes >= 60 ? $"{minutes / 60} t. {minutes % 60} min." : $"{minutes} min.";
    }

    public static string LastPlayed(DateTimeOffset? when)
    {
        return when?.ToLocalTime().ToString("g",
            System.Globalization.CultureInfo.GetCultureInfo("da-DK"))
               ?? "Ikke registreret endnu";
    }

    public static string Details(SavedGameChoice choice)
    {
        return "Sidst spillet: " + LastPlayed(choice.LastPlayedUtc) + "\n" +
               "Denne gennemspilning: " + Duration(choice.PlayedSeconds) +
               " · Alle gennemspilninger: " + Duration(choice.TotalPlayedSeconds);
    }
}
