using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using QualeZo.Windows;

namespace LorroVel;

/// <summary>
/// Resolves a file-host link (one of the hosts in <see cref="DirectDownloadPolicy"/>) to the file
/// behind it: name, size, the URL that delivers the bytes and, where the host publishes one, its
/// SHA-256. Pixeldrain is asked through its public file API; every other host is probed directly:
/// redirects are followed by hand (the client does not follow them itself), and a link that ends in
/// the file is used as it is. A host that answers with a web page, refuses the request or asks for
/// a check needs the user's browser (<see cref="DirectDownloadInteractionException"/>); the captured
/// browser download then takes the link's place (DownloadManager.ResolveHostAsync).
/// </summary>
public sealed class DirectDownloadClient(HttpClient http) : IDirectDownloadClient
{
    /// <summary>Whether two links belong to the same file host; see <see cref="DirectDownloadPolicy.SameProvider"/>.</summary>
    public static bool SameProvider(string source, string target) => DirectDownloadPolicy.SameProvider(source, target);

    public async Task<DirectDownloadFile> ResolveAsync(string source, CancellationToken ct)
    {
        if (!StoreLinks.Download(source)) throw new ArgumentException("Linket er ikke en understøttet filhost.");
        var uri = new Uri(source);
        if ((uri.Host == "pixeldrain.com" || uri.Host.EndsWith(".pixeldrain.com", StringComparison.Ordinal)) &&
            Regex.Match(uri.AbsolutePath, "^/(?:u|api/file)/([A-Za-z0-9]{4,64})/?$", RegexOptions.None, TimeSpan.FromSeconds(1)) is { Success: true } pixeldrain)
            return await PixeldrainAsync(uri, pixeldrain.Groups[1].Value, ct);
        return await ProbeAsync(uri, ct);
    }

    private async Task<DirectDownloadFile> PixeldrainAsync(Uri link, string id, CancellationToken ct)
    {
        var api = new Uri(link, "/api/file/" + id);
        using var response = await http.GetAsync(api + "/info", HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.NotFound) throw new DownloadSourceException("source_missing", "Filen findes ikke længere hos filhosten.", true);
        Check(response);
        using var json = JsonDocument.Parse(await ReadAsync(response, ct));
        var root = json.RootElement;
        // A file the host holds back for a captcha or a rate limit needs the browser.
        if (root.TryGetProperty("availability", out var availability) && availability.GetString() is { Length: > 0 })
            throw new DirectDownloadInteractionException();
        var name = root.GetProperty("name").GetString();
        var bytes = root.GetProperty("size").GetInt64();
        var sha256 = root.TryGetProperty("hash_sha256", out var hash) && hash.GetString() is { Length: 64 } value && value.All(Uri.IsHexDigit) ? value.ToLowerInvariant() : null;
        return new(FileName(name, api), bytes, api + "?download", sha256);
    }

    private async Task<DirectDownloadFile> ProbeAsync(Uri link, CancellationToken ct)
    {
        var current = link;
        // Five redirects at most; each hop must stay on https without user info.
        for (var hop = 0; hop <= 5; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            request.Headers.Range = new RangeHeaderValue(0, 0);
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                var next = response.Headers.Location is { } location ? (location.IsAbsoluteUri ? location : new Uri(current, location)) : null;
                if (next is null || next.Scheme != Uri.UriSchemeHttps || next.UserInfo.Length > 0)
                    throw new DownloadSourceException("redirect_failed", "Filhosten omdirigerer uden et brugbart downloadlink.");
                current = next;
                continue;
            }
            Check(response);
            // A web page instead of a file is the host's download or check page.
            if (response.Content.Headers.ContentType?.MediaType is "text/html" or "application/xhtml+xml")
                throw new DirectDownloadInteractionException();
            var bytes = response.StatusCode == HttpStatusCode.PartialContent ? response.Content.Headers.ContentRange?.Length : response.Content.Headers.ContentLength;
            if (bytes is not > 0) throw new InvalidDataException("Filhosten oplyser ikke filens størrelse.");
            var disposition = response.Content.Headers.ContentDisposition;
            return new(FileName(disposition?.FileNameStar ?? disposition?.FileName?.Trim('"'), current), bytes.Value, current.AbsoluteUri);
        }
        throw new DownloadSourceException("redirect_failed", "Filhosten omdirigerer for mange gange.");
    }

    private static void Check(HttpResponseMessage response)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new DirectDownloadInteractionException();
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new DownloadSourceException("source_rate_limit", "Filhosten beder om ventetid. Downloaden genoptages efter pausen.", false, TransferSourceProbe.RetryWait(response));
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Filhosten svarer ikke.", null, response.StatusCode);
    }

    /// <summary>Reads at most 1 MiB: an API answer, never a file.</summary>
    private static async Task<byte[]> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(buffer, ct)) > 0)
        {
            if (memory.Length + read > 1024 * 1024) throw new InvalidDataException("Filhostens svar er for stort.");
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    /// <summary>The bare file name the host gives, or the last segment of the URL.</summary>
    private static string FileName(string? name, Uri url)
    {
        var candidate = Path.GetFileName((name ?? "").Replace('\\', '/'));
        if (candidate.Length == 0) candidate = Uri.UnescapeDataString(url.Segments.LastOrDefault()?.Trim('/') ?? "");
        if (candidate.Length == 0 || candidate.Length > 240 || candidate.Any(char.IsControl))
            throw new InvalidDataException("Filhosten oplyser ikke et gyldigt filnavn.");
        return candidate;
    }
}
