/*
 * Checks a direct download link before a transfer. It validates the URL, sends a GET for one byte,
 * follows redirects, and tests the status, encoding, content type, byte range and size against the
 * expected file. The result is a TransferSource. It holds a TransferIdentity built from the total
 * size, a hashed key of the final URL without signing parameters, range support, a hashed strong
 * ETag, the expected SHA-256 and Last-Modified. Most rejections throw DownloadSourceException with
 * a code, and some mark partial files as kept.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using LorroVel;

namespace QualeZo.Windows;

/// <summary>
/// allowLoopbackHttp admits plain http only for loopback hosts. reserveHost, when given, receives
/// every URL just before it is requested.
/// </summary>
internal sealed class TransferSourceProbe(System.Net.Http.HttpClient http, bool allowLoopbackHttp,
    Action<Uri>? reserveHost = null)
{
    // Storage and diagnostics redact presigned tokens before an authentic key is hashed.
    internal static string Hash(string value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static string ResourceKey(Uri uri)
    {
        var query = string.Join('&', uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part =>
            {
                // Only the name before the first '=' is unescaped and lowercased for the test. The
                // kept part stays as written.
                var name = Uri.UnescapeDataString(part.Split('=', 2)[0]).ToLowerInvariant();
                return !name.StartsWith("x-amz-", StringComparison.Ordinal) &&
                    !name.StartsWith("x-goog-", StringComparison.Ordinal) &&
                    name is not ("token" or "signature" or "sig" or "expires" or "expiry" or "auth" or "auth_key");
            }).Order(StringComparer.Ordinal));
        return Hash(uri.GetLeftPart(UriPartial.Path) + "?" + query);
    }
    /// <summary>
    /// The wait a 429 answer asks for. Retry-After is read as a delta first, then as a date, and
    /// defaults to one minute. A date already in the past gives a zero or negative wait, which is
    /// raised to one second.
    /// </summary>
    internal static TimeSpan RetryWait(HttpResponseMessage response)
    {
        var wait = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date is { } when ? when - DateTimeOffset.UtcNow :
            TimeSpan.FromMinutes(1));
        return wait <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : wait;
    }
    internal void ValidateUri(string url)
    {
        // Uri.Scheme is lowercase, so these exact comparisons cover any casing in the input.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 ||
            (uri.Scheme != "https" && !(allowLoopbackHttp && uri.IsLoopback && uri.Scheme == "http")))
            throw new ArgumentException("Ugyldigt downloadlink.");
    }
    public async Task<TransferSource> InspectAsync(DirectDownloadFile file, CancellationToken ct)
    {
        ValidateUri(file.Url);
        // Both values are later added without header validation, so control characters such as CR
        // or LF are refused here.
        if (new[] { file.UserAgent, file.Cookie }.Any(value => value?.Any(char.IsControl) == true))
            throw new InvalidDataException("Ugyldige downloadheaders.");
        var current = new Uri(file.Url);
        // This is set once, after the host refuses byte 0 of an expected empty file. The next pass
        // then repeats the request without a Range header.
        var emptyProbe = false;
        // Passes 0 to 5 allow five redirects; a sixth redirect ends below.
        for (var redirect = 0; redirect <= 5; redirect++)
        {
            // This runs again for every redirect target and for the empty-file retry.
            reserveHost?.Invoke(current);
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            const long offset = 0;
            // The range bytes=0-0 asks for the first byte only. A 206 answer shows that the host
            // can resume.
            if (!emptyProbe)
                request.Headers.Range = new RangeHeaderValue(offset, offset);
            // Asking for identity encoding keeps byte offsets equal to file offsets. Any other
            // encoding is rejected below.
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
            // The cookie is sent only to the original host.
            if (file.UserAgent is { Length: > 0 } userAgent)
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            // Authority includes the port, so a redirect to another port on the same host also
            // drops the cookie.
            if (file.Cookie is { Length: > 0 } cookie && current.Authority == new Uri(file.Url).Authority)
                request.Headers.TryAddWithoutValidation("Cookie", cookie);
            // Only the headers are awaited, so the body is never buffered. At most one byte of it
            // is read.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && file.Bytes == 0 &&
                response.Content.Headers.ContentRange?.Length == 0 && !emptyProbe)
            {
                emptyProbe = true;
                continue;
            }
            if (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Redirect
                or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                var next = response.Headers.Location;
                // redirect == 5 means five redirects have already been followed, so this one is
                // the sixth.
                if (next is null || redirect == 5)
                    throw new DownloadSourceException("redirect_failed",
                        "Filkilden omdirigerer uden et brugbart downloadlink.");
                // A relative Location resolves against the current URL. The result is validated
                // again, so a redirect cannot lead to a non-https URL.
                current = next.IsAbsoluteUri ? next : new Uri(current, next);
                ValidateUri(current.AbsoluteUri);
                continue;
            }
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new DownloadSourceException("source_auth",
                    "Downloadlinket er udløbet eller kræver en ny browserkontrol.");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new DownloadSourceException("source_rate_limit",
                    "Filhosten beder om ventetid. Downloaden genoptages efter pausen.", retryAfter: RetryWait(response));
            if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent))
                throw new DownloadSourceException("source_unavailable",
                    "Filkilden svarer ikke med en brugbar fil.");
            if (response.Content.Headers.ContentEncoding.Any(encoding => encoding != "identity"))
                throw new DownloadSourceException("encoded_source",
                    "Filkilden ændrer byteformatet. Delvise filer bevares til gennemgang.", resumePreserved: true);
            if (response.Content.Headers.ContentType?.MediaType == "text/html" &&
                !file.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                throw new DownloadSourceException("source_auth",
                    "Filhosten viser en webside. Afklar kilden i browseren før download.");
            var contentRange = response.Content.Headers.ContentRange;
            var partial = response.StatusCode == HttpStatusCode.PartialContent;
            // A 206 answer takes the total from Content-Range. A 200 answer takes it from
            // Content-Length, and either may be null.
            var totalBytes = partial ? contentRange?.Length : response.Content.Headers.ContentLength;
            // After the retry, the only accepted answer is a 200 that reports zero bytes.
            if (emptyProbe && !(response.StatusCode == HttpStatusCode.OK && totalBytes == 0))
                throw new DownloadSourceException("file_changed",
                    "Den tomme kildefil kunne ikke bekræftes.", resumePreserved: true);
            if (partial)
            {
                // The answer must be exactly bytes 0-0 of a known, positive total, with a
                // Content-Length of 1.
                if (contentRange is not { Unit: "bytes", From: offset, To: offset } || totalBytes is not > 0 ||
                    response.Content.Headers.ContentLength != 1)
                    throw new DownloadSourceException("invalid_range",
                        "Filkilden returnerer et forkert byteinterval. Delvise filer bevares.", resumePreserved: true);
                await using var body = await response.Content.ReadAsStreamAsync(ct);
                var probe = new byte[2];
                // The first read must return one byte and the second must return 0, meaning end of
                // stream. A longer body fails this check.
                var first = await body.ReadAsync(probe.AsMemory(0, 1), ct);
                var second = await body.ReadAsync(probe.AsMemory(1, 1), ct);
                if (first != 1 || second != 0)
                    throw new DownloadSourceException("invalid_range",
                        "Filkildens byteinterval har forkert længde.", resumePreserved: true);
            }
            // Size is compared only when both the expected size and the reported size are known.
            if (file.Bytes > 0 && totalBytes is { } reported && reported != file.Bytes)
                throw new DownloadSourceException("file_changed",
                    "Filens størrelse har ændret sig. Delvise filer bevares til gennemgang.",
                    resumePreserved: true);
            // Weak ETags are ignored. A strong tag is kept as its header text, including the
            // quotes.
            var validator = response.Headers.ETag is { IsWeak: false } tag ? tag.ToString() : null;
            if (validator?.Length > 256)
                throw new DownloadSourceException("invalid_validator",
                    "Filkildens identitet kunne ikke kontrolleres.", resumePreserved: true);
            var sourceKey = ResourceKey(current);
            // When the host gives no size, the expected size from the request is used instead.
            var identity = new TransferIdentity(totalBytes ?? file.Bytes, sourceKey, partial,
                validator is null ? null : Hash(validator), file.Sha256, response.Content.Headers.LastModified);
            // The last argument is true when the final URL has the same authority as the original
            // link.
            return new(identity, validator, current.AbsoluteUri,
                current.Authority == new Uri(file.Url).Authority);
        }
        // The loop reaches this line only when its last pass ended in the empty-file retry.
        throw new DownloadSourceException("redirect_failed", "Downloadlinket kunne ikke afklares.");
    }
}
