namespace LorroVel;

/// <summary>Default names for new playthroughs.</summary>
public static class PlaythroughNames
{
    /// <summary>
    /// The first "Gennemspilning n" (n from 1) that no existing name takes, compared without
    /// regard to case or surrounding spaces.
    /// </summary>
    public static string Next(IEnumerable<string> existingNames)
    {
        var taken = existingNames.Select(name => name.Trim()).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        for (var number = 1; ; number++)
        {
            var name = "Gennemspilning " + number;
            if (!taken.Contains(name)) return name;
        }
    }
}
