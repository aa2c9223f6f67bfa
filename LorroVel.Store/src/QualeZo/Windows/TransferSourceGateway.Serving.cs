using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LorroVel;

namespace QualeZo.Windows;

internal sealed partial class TransferSourceGateway
{
    private const int MaxRequestBytes = 16 * 1024;

    /// <summary>
    /// Serves one connection from the transfer engine: one GET (or HEAD) on a route's secret path,
    /// with at most one byte range. The request is repeated against the route's real source with
    /// the route's user agent (and cookie, only on the authority the cookie belongs to), and the
    /// answer is checked against the verified identity before a single byte is passed on: status,
    /// range, strong ETag, identity encoding and size. A failure is recorded for the route's gid,
    /// so the engine's status reports the source error instead of a plain transfer error, and the
    /// engine gets a non-2xx answer. Every answer closes the connection.
    /// </summary>
    private async Task ServeAsync(TcpClient client)
    {
        using var connection = client;
        try
        {
            var stream = client.GetStream();
            using var header = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            header.CancelAfter(TimeSpan.FromSeconds(30));
            var request = await ReadRequestAsync(stream, header.Token);
            if (request is null) { await ReplyAsync(stream, 400, _stop.Token); return; }
            var (method, path, range) = request.Value;
            if (method is not ("GET" or "HEAD")) { await ReplyAsync(stream, 405, _stop.Token); return; }
            if (!_routes.TryGetValue(path, out var route)) { await ReplyAsync(stream, 404, _stop.Token); return; }
            var ct = route.Stop.Token;
            var identity = route.Source.Identity;
            var url = new Uri(route.Source.Url ?? route.File.Url);
            try { _checkCooldown(url.IdnHost); }
            catch (DownloadSourceException cooling) { await FailAsync(stream, route, cooling, 503); return; }
            if (range is { } asked && (!identity.RangeSupported && asked.From > 0 || identity.Bytes > 0 && asked.From >= identity.Bytes))
            {
                await FailAsync(stream, route, new DownloadSourceException("invalid_range", "Filkilden kan ikke levere det ønskede byteinterval. Delvise filer bevares.", true), 416);
                return;
            }
            using var upstream = new HttpRequestMessage(HttpMethod.Get, url);
            if (range is { } wanted) upstream.Headers.Range = new RangeHeaderValue(wanted.From, wanted.To);
            upstream.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
            if (route.File.UserAgent is { Length: > 0 } userAgent) upstream.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            if (route.Source.UseCookie && route.File.Cookie is { Length: > 0 } cookie && url.Authority == new Uri(route.File.Url).Authority)
                upstream.Headers.TryAddWithoutValidation("Cookie", cookie);
            using var response = await _http.SendAsync(upstream, HttpCompletionOption.ResponseHeadersRead, ct);
            if (Check(response, route, range, url.IdnHost) is { } failure)
            {
                await FailAsync(stream, route, failure.Error, failure.Status);
                return;
            }
            var length = response.Content.Headers.ContentLength!.Value;
            var head = new StringBuilder();
            head.Append(response.StatusCode == HttpStatusCode.PartialContent ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
            head.Append("Content-Type: application/octet-stream\r\n");
            head.Append("Content-Length: ").Append(length).Append("\r\n");
            if (response.Content.Headers.ContentRange is { } served)
                head.Append("Content-Range: bytes ").Append(served.From).Append('-').Append(served.To).Append('/').Append(served.Length).Append("\r\n");
            if (identity.RangeSupported) head.Append("Accept-Ranges: bytes\r\n");
            head.Append("Connection: close\r\n\r\n");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), ct);
            if (method == "HEAD") return;
            // Exactly the announced length is passed on; a source that ends early leaves the
            // engine with a short answer, which it resumes from its control file.
            await using var body = await response.Content.ReadAsStreamAsync(ct);
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while (sent < length && (read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - sent)), ct)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                sent += read;
            }
        }
        // A source that cannot be reached, or an engine that hangs up, ends only this connection:
        // the engine sees it closed and retries after its wait, and the next answer decides.
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or HttpRequestException or ObjectDisposedException or InvalidOperationException) { }
    }

    private async Task FailAsync(Stream stream, Route route, DownloadSourceException error, int status)
    {
        _failures[route.Gid] = error;
        await ReplyAsync(stream, status, _stop.Token);
    }

    /// <summary>Null when the source's answer matches the route; otherwise the failure and the status for the engine.</summary>
    private (DownloadSourceException Error, int Status)? Check(HttpResponseMessage response, Route route, (long From, long? To)? range, string host)
    {
        var identity = route.Source.Identity;
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden || (int)response.StatusCode is >= 300 and < 400)
            return (new("source_auth", "Downloadlinket er udløbet eller kræver en ny browserkontrol."), 403);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var wait = TransferSourceProbe.RetryWait(response);
            _saveCooldown(host, wait);
            return (new("source_rate_limit", "Filhosten beder om ventetid. Downloaden genoptages efter pausen.", false, wait), 503);
        }
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            return (new("invalid_range", "Filkilden afviser det ønskede byteinterval. Delvise filer bevares.", true), 416);
        if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent))
            return (new("source_unavailable", "Filkilden svarer ikke med en brugbar fil."), 502);
        if (response.Content.Headers.ContentEncoding.Any(encoding => encoding != "identity"))
            return (new("encoded_source", "Filkilden ændrer byteformatet. Delvise filer bevares til gennemgang.", true), 502);
        if (response.Content.Headers.ContentType?.MediaType == "text/html" && !route.File.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            return (new("source_auth", "Filhosten viser en webside. Afklar kilden i browseren før download."), 403);
        // A strong validator seen when the source was verified must come back unchanged.
        if (route.Source.StrongETag is { } etag && (response.Headers.ETag is not { IsWeak: false } tag || tag.ToString() != etag))
            return (new("file_changed", "Filen hos kilden har ændret sig. Delvise filer bevares til gennemgang.", true), 502);
        var length = response.Content.Headers.ContentLength;
        if (length is null) return (new("invalid_range", "Filkilden oplyser ikke længden. Delvise filer bevares.", true), 502);
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // The served range must be the asked one, of a file with the verified size.
            var served = response.Content.Headers.ContentRange;
            var from = range?.From ?? 0;
            if (served is not { Unit: "bytes", From: { } start, To: { } end } || start != from || end - start + 1 != length ||
                range?.To is { } to && end > to || identity.Bytes > 0 && served.Length != identity.Bytes)
                return (new("invalid_range", "Filkilden returnerer et forkert byteinterval. Delvise filer bevares.", true), 502);
        }
        else
        {
            // A whole file instead of the asked range would be written at the wrong offset.
            if (range is { From: > 0 })
                return (new("invalid_range", "Filkilden ignorerer byteintervallet. Delvise filer bevares.", true), 502);
            if (identity.Bytes > 0 && length != identity.Bytes)
                return (new("file_changed", "Filens størrelse har ændret sig. Delvise filer bevares til gennemgang.", true), 502);
        }
        return null;
    }

    /// <summary>Reads the request line and headers (16 KiB at most); null when they are malformed.</summary>
    private static async Task<(string Method, string Path, (long From, long? To)? Range)?> ReadRequestAsync(Stream stream, CancellationToken ct)
    {
        var data = new byte[MaxRequestBytes];
        var count = 0;
        while (true)
        {
            if (count == data.Length) return null;
            var read = await stream.ReadAsync(data.AsMemory(count), ct);
            if (read == 0) return null;
            count += read;
            var end = Encoding.ASCII.GetString(data, 0, count).IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0)
            {
                var lines = Encoding.ASCII.GetString(data, 0, end).Split("\r\n");
                var first = lines[0].Split(' ');
                if (first.Length != 3 || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return null;
                var path = first[1].Split('?', 2)[0];
                (long, long?)? range = null;
                foreach (var line in lines.Skip(1))
                {
                    var colon = line.IndexOf(':');
                    if (colon <= 0 || !line[..colon].Trim().Equals("Range", StringComparison.OrdinalIgnoreCase)) continue;
                    var match = Regex.Match(line[(colon + 1)..].Trim(), @"^bytes=(\d{1,18})-(\d{0,18})$", RegexOptions.None, TimeSpan.FromSeconds(1));
                    if (!match.Success) return null;
                    long from = long.Parse(match.Groups[1].Value);
                    long? to = match.Groups[2].Length > 0 ? long.Parse(match.Groups[2].Value) : null;
                    if (to < from) return null;
                    range = (from, to);
                }
                return (first[0], path, range);
            }
        }
    }
}
