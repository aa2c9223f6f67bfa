using System.Text.RegularExpressions;

namespace LorroVel;

/// <summary>One trailer choice of a game, stored as its normalised YouTube video id.</summary>
public sealed record GameVideo(string VideoId);

public static class YouTubeTrailer
{
    /// <summary>
    /// The 11-character video id of a bare id or an https YouTube link (watch, youtu.be, embed,
    /// shorts, live, nocookie); null for anything else. An id already in normal form comes back
    /// unchanged.
    /// </summary>
    public static string? VideoId(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text) || text.Length > 2000) return null;
        if (Id(text)) return text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort || uri.UserInfo.Length > 0) return null;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string? candidate = uri.Host switch
        {
            "youtu.be" => segments.Length == 1 ? segments[0] : null,
            "www.youtube.com" or "youtube.com" or "m.youtube.com" or "music.youtube.com" => segments switch
            {
                ["watch"] => Query(uri.Query, "v"),
                ["embed" or "shorts" or "live" or "v", var id] => id,
                _ => null
            },
            "www.youtube-nocookie.com" or "youtube-nocookie.com" => segments is ["embed", var id] ? id : null,
            _ => null
        };
        return candidate is not null && Id(candidate) ? candidate : null;
    }

    static bool Id(string value) => Regex.IsMatch(value, "^[A-Za-z0-9_-]{11}$", RegexOptions.None, TimeSpan.FromSeconds(1));

    static string? Query(string query, string name) =>
        query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2 && p[0] == name)
            .Select(p => Uri.UnescapeDataString(p[1]))
            .FirstOrDefault();
}
