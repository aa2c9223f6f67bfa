using System.Security.Cryptography;

namespace QualeZo.Windows;

/// <summary>
/// Removes the elevation layers (RUNASADMIN and RUNASHIGHEST) that Windows' compatibility settings
/// put on the known game launchers. An entry is only changed when its file has the expected SHA-256
/// and its manifest asks for asInvoker, and only if the stored value is still the one read.
/// </summary>
internal static class GameLaunchCompatibilityRepair
{
    private static readonly string[] ElevationLayers = ["RUNASADMIN", "RUNASHIGHEST"];
    /// <summary>Markers that prefix the layer list; a value holding only these carries no setting.</summary>
    private static readonly string[] Markers = ["~", "$", "#"];

    /// <summary>
    /// Returns the process exit code: 0 when every matching entry was repaired or needed nothing,
    /// 1 when the registry could not be read or any entry could not be repaired.
    /// </summary>
    internal static int RunInstallerRepair(IGameCompatibilityRegistry? registry)
    {
        registry ??= new WindowsGameCompatibilityRegistry();
        IReadOnlyList<GameCompatibilityValue> candidates;
        try { candidates = registry.Candidates().ToArray(); }
        catch (Exception exception) when (exception is PlatformNotSupportedException or IOException
            or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Console.Error.WriteLine("Kompatibilitetsindstillingerne kunne ikke læses: " + exception.Message);
            return 1;
        }

        var failed = false;
        foreach (var candidate in candidates)
        {
            try
            {
                var replacement = WithoutElevation(candidate.Value);
                // Nothing to remove: the entry holds other compatibility layers only.
                if (replacement == candidate.Value) continue;
                if (!IsKnownAsInvokerLauncher(candidate.Executable)) continue;
                // The value is read again right before writing; a value changed since it was listed
                // is left alone, and Replace itself refuses a value changed in between.
                if (registry.Read(candidate) != candidate.Value) continue;
                registry.Replace(candidate, replacement);
                Console.WriteLine($"Fjernede administratorkrav for {candidate.Executable} ({candidate.Hive}, {candidate.View}).");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or System.Security.SecurityException or System.ComponentModel.Win32Exception
                or System.Xml.XmlException or PlatformNotSupportedException)
            {
                failed = true;
                Console.Error.WriteLine($"{candidate.Executable} kunne ikke repareres: {exception.Message}");
            }
        }
        return failed ? 1 : 0;
    }

    /// <summary>
    /// The layer list without the elevation layers, or null when nothing but markers would remain,
    /// which deletes the value. Example: "~ RUNASADMIN WIN8RTM" gives "~ WIN8RTM"; "~ RUNASADMIN"
    /// gives null.
    /// </summary>
    internal static string? WithoutElevation(string value)
    {
        var layers = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!layers.Any(layer => ElevationLayers.Contains(layer, StringComparer.OrdinalIgnoreCase))) return value;
        var kept = layers.Where(layer => !ElevationLayers.Contains(layer, StringComparer.OrdinalIgnoreCase)).ToArray();
        return kept.All(layer => Markers.Contains(layer)) ? null : string.Join(' ', kept);
    }

    /// <summary>
    /// The file must exist, hash to the expected digest of its name, and declare asInvoker, so a
    /// launcher of the same name from another game is never touched.
    /// </summary>
    private static bool IsKnownAsInvokerLauncher(string executable)
    {
        if (!KnownGameLaunchRepair.MatchesName(executable) || !Path.IsPathFullyQualified(executable) || !File.Exists(executable))
            return false;
        string hash;
        using (var stream = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read))
            hash = Convert.ToHexString(SHA256.HashData(stream));
        if (!hash.Equals(KnownGameLaunchRepair.ExpectedHash(executable), StringComparison.OrdinalIgnoreCase)) return false;
        return ExecutableManifest.ReadLevel(executable) is { } level && KnownGameLaunchRepair.Matches(executable, hash, level);
    }
}
