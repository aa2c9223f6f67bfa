namespace LorroVel;

/// <summary>Browserautentificeret direktelink fra en hostet mirror.</summary>
public sealed record DirectDownloadFile(
    string Name,
    long Bytes,
    string Url,
    string? Sha256 = null,
    string? UserAgent = null,
    string? Cookie = null);
/// <summary>Filmetadata fra browserens eget downloadkald.</summary>
public sealed record BrowserDownload(
    string Url,
    string Name,
    long Bytes,
    string? UserAgent = null,
    string? Cookie = null,
    DateTimeOffset? CapturedUtc = null);

public sealed class DirectDownloadInteractionException : Exception
{
    public DirectDownloadInteractionException()
        : base("Filhosten kræver en kontrol i browseren. Cartridge fortsætter derefter direkte til netværksdrevet.")
    {
    }
}

public static class DirectDownloadPolicy
{
    /// <summary>The supported file hosts; StoreLinks.Download accepts these and their subdomains.</summary>
    internal static readonly string[] Hosts = ["datanodes.to", "fuckingfast.co", "filekeeper.net", "pixeldrain.com", "1fichier.com", "gofile.io", "buzzheavier.com", "rootz.so", "multiup.io", "qiwi.gg"];
    /// <summary>Browserlinket må kun bruges hos den samme filhost.</summary>
    public static bool SameProvider(string source, string target)
    {
        // Both links must pass StoreLinks.Download first, so a link it rejects never reaches Uri
        // parsing and the pair counts as a different provider.
        if (!StoreLinks.Download(source) || !StoreLinks.Download(target)) return false;
        string sourceHost = new Uri(source).Host;
        string targetHost = new Uri(target).Host;
        // Only hosts in this list can ever match; a shared host outside it returns false.
        // Subdomains match through the dot suffix check, so "cdn.gofile.io" and "gofile.io" share
        // a provider, while "evilgofile.io" matches neither. Comparison is ordinal and
        // case-sensitive.
        return Hosts.Any(h => (sourceHost == h || sourceHost.EndsWith("." + h, StringComparison.Ordinal)) && (targetHost == h || targetHost.EndsWith("." + h, StringComparison.Ordinal)));
    }
}
