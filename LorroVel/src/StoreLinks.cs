using System.Net;
using System.Text.RegularExpressions;

namespace LorroVel;

/// <summary>
/// Recognises the links a store page carries: the store's own pages, magnet links, Filecrypt
/// containers and direct file-host links. Every check is a pure string test; nothing is fetched.
/// </summary>
public static class StoreLinks
{
    public const string StoreHost = "fitgirl-repacks.site";

    /// <summary>
    /// Validates a page on the store site and returns it in one canonical form (https, no query or
    /// fragment, a trailing slash), so equal pages compare equal. Anything else throws.
    /// </summary>
    public static Uri Page(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Host != StoreHost || url!.Length > 2000)
            throw new InvalidDataException("Butikslinket peger ikke på en kendt butiksside.");
        var path = uri.AbsolutePath.Trim('/');
        return new Uri("https://" + StoreHost + "/" + (path.Length == 0 ? "" : path + "/"));
    }

    /// <summary>A link on one of the supported file hosts (or a subdomain of one), over https.</summary>
    public static bool Download(string url) =>
        Web(url) is { } uri && DirectDownloadPolicy.Hosts.Any(h => uri.Host == h || uri.Host.EndsWith("." + h, StringComparison.Ordinal));

    /// <summary>A Filecrypt container page: https://filecrypt.cc/Container/&lt;id&gt;.html (or .co, with or without www).</summary>
    public static bool Filecrypt(string url) =>
        Web(url) is { } uri && uri.Host is "filecrypt.cc" or "www.filecrypt.cc" or "filecrypt.co" or "www.filecrypt.co"
        && Regex.IsMatch(uri.AbsolutePath, "^/Container/[A-Za-z0-9]{4,64}\\.html$", RegexOptions.None, TimeSpan.FromSeconds(2));

    /// <summary>A BitTorrent magnet link with a v1 info hash (40 hex or 32 base32 characters).</summary>
    public static bool Magnet(string link) =>
        link is { Length: <= 8000 } && !link.Any(char.IsControl)
        && Regex.IsMatch(link, "^magnet:\\?(?:[^#]*&)?xt=urn:btih:(?:[0-9a-fA-F]{40}|[A-Za-z2-7]{32})(?:&|$)", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));

    /// <summary>
    /// HTML to plain text: scripts and styles are dropped, line-ending tags become line breaks,
    /// other tags are stripped and entities decoded.
    /// </summary>
    public static string Text(string html)
    {
        var text = Regex.Replace(html ?? "", "<(script|style)\\b[^>]*>.*?</\\1\\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(2));
        text = Regex.Replace(text, "<br\\s*/?>|</p>|</li>|</div>|</h[1-6]>", "\n", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
        text = Regex.Replace(text, "<[^>]*>", "", RegexOptions.None, TimeSpan.FromSeconds(2));
        return WebUtility.HtmlDecode(text).Replace('\u00A0', ' ').Trim();
    }

    /// <summary>
    /// The download sources of a page, in page order without repeats: magnet links, Filecrypt
    /// containers and direct file-host links. Other anchors (store pages, trackers, images) are
    /// ignored; at most 500 links are kept.
    /// </summary>
    public static string[] Extract(string html) =>
        Regex.Matches(html ?? "", "<a\\b[^>]*?\\bhref\\s*=\\s*([\"'])(.*?)\\1", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(2))
            .Select(m => WebUtility.HtmlDecode(m.Groups[2].Value).Trim())
            .Where(link => Magnet(link) || Filecrypt(link) || Download(link))
            .Distinct(StringComparer.Ordinal)
            .Take(500)
            .ToArray();

    static Uri? Web(string url) =>
        url is { Length: <= 2000 } && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort && uri.UserInfo.Length == 0 ? uri : null;
}
