using System.Net;

namespace LorroVel.Packaging;

/// <summary>
/// Plain HTTPS GET for catalogs and archives: no cookies, no credentials (not even for a proxy),
/// no automatic decompression and redirects only to other https URLs. The body is copied to the
/// destination and refused as soon as it passes maximumBytes.
/// </summary>
public sealed class AnonymousPackageTransport : IPackageTransport, IDisposable
{
    private const int MaximumRedirects = 5;
    private readonly HttpClient _client;

    public AnonymousPackageTransport()
    {
        var handler = new SocketsHttpHandler
        {
            UseCookies = false,
            Credentials = null,
            DefaultProxyCredentials = null,
            PreAuthenticate = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        // The whole transfer, headers and body, must finish within this time.
        _client = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromMinutes(30) };
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("LorroVel.Packaging/1");
    }

    public async Task CopyAsync(Uri source, Stream destination, long maximumBytes,
        CancellationToken cancellationToken)
    {
        var current = PackageRules.Https(source.AbsoluteUri, false);
        for (var redirects = 0; ; redirects++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                if (redirects >= MaximumRedirects) throw new PackageException("package_download_redirect");
                // A relative Location resolves against the current URL; the result must again be
                // https.
                var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                try { current = PackageRules.Https(next.AbsoluteUri, false); }
                catch (PackageException) { throw new PackageException("package_download_redirect"); }
                continue;
            }
            if (!response.IsSuccessStatusCode) throw new PackageException("package_download_failed");
            if (response.Content.Headers.ContentLength > maximumBytes)
                throw new PackageException("package_download_size");
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var buffer = new byte[81920];
            long copied = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
            {
                copied += read;
                if (copied > maximumBytes) throw new PackageException("package_download_size");
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            return;
        }
    }

    public void Dispose() => _client.Dispose();
}
