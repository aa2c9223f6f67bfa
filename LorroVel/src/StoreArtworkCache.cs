/*
 * Downloads artwork images from a fixed list of https hosts and caches them on disk, one file per
 * canonical URL. GetAsync canonicalizes the URL, returns an existing cache file, and otherwise
 * fetches it with at most four downloads at a time. Each fetch follows up to five redirects,
 * rechecks every target, caps the body size and writes it through a temporary file. DownloadAsync
 * fetches without caching and returns the bytes with a type detected from their content.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LorroVel;

public sealed class StoreArtworkCache(string root, HttpClient http, Func<string, bool>? trusted = null)
{
    /// <summary>
    /// Checked against the declared Content-Length and again against the bytes actually read, which
    /// covers responses with no length.
    /// </summary>
    private const int MaxImageBytes = 8000000;
    private readonly SemaphoreSlim _gate = new(4, 4);
    string Root = root; HttpClient Http = http; Func<string, bool>? Trusted = trusted;
    public static string? Normalize(string? url) { url = Canonical(url);
        return Allowed(url) || RetiredImage(url) ? url : null; }
    private static string? Canonical(string? url) { url = WebUtility.HtmlDecode(url); if (url?.StartsWith("//", StringComparison.Ordinal) == true) url = "https:" + url; if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "http" && u.IsDefaultPort) url = new UriBuilder(u){Scheme="https",Port=-1}.Uri.AbsoluteUri;
        return url; }
    private static bool RetiredImage(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme=="https" && u.UserInfo.Length==0 && u.IsDefaultPort && u.Host=="media.rawg.io";
    /// <summary>
    /// The suffix is matched with a leading dot, so "i.imgur.com" passes and "badimgur.com" does
    /// not.
    /// </summary>
    public static bool Allowed(string? url) => Uri.TryCreate(WebUtility.HtmlDecode(url), UriKind.Absolute, out var u) && u.Scheme=="https" && u.UserInfo.Length==0 && u.IsDefaultPort && new[]{"imageban.ru","wp.com","fitgirl-repacks.site","riotpixels.com","riotpixels.net","imgur.com","imgbox.com","fastpic.org","fastpic.ru","abload.de","cdn.cloudflare.steamstatic.com","cdn.akamai.steamstatic.com","shared.fastly.steamstatic.com","shared.akamai.steamstatic.com","steamcdn-a.akamaihd.net","images.launchbox-app.com"}.Any(h=>u.Host==h||u.Host.EndsWith("."+h,StringComparison.Ordinal));
    public async Task<string?> GetAsync(string? url, CancellationToken ct)
    {
        // The file name is the lowercase hex SHA-256 of the canonical URL plus ".image". The
        // retired host is only served from an existing file and is never downloaded.
        url=Canonical(url); if (url is null) return null; var file=Path.Combine(Root,Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))+".image"); if(RetiredImage(url)) return File.Exists(file)?file:null; if(!TrustedUrl(url))return null; await _gate.WaitAsync(ct); try
        {
            // Checked again inside the gate because another caller may have saved the same file
            // while this one waited.
            if (File.Exists(file)) return file;
            for (int i=0;i<5;i++)
            {
                using var r=await Http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,ct);
                int code=(int)r.StatusCode;
                // A relative Location is resolved against the current URL. If all five attempts
                // redirect, the method returns null.
                if(code is >= 300 and < 400 && r.Headers.Location is {} l){url=new Uri(new Uri(url),l).AbsoluteUri;if(!TrustedUrl(url))return null;continue;}
                // The final request URI is checked in case HttpClient followed redirects by
                // itself.
                if(!r.IsSuccessStatusCode||!TrustedUrl(r.RequestMessage?.RequestUri?.AbsoluteUri??url)||r.Content.Headers.ContentLength>MaxImageBytes||r.Content.Headers.ContentType?.MediaType?.StartsWith("image/",StringComparison.Ordinal)!=true)return null;
                await using var input=await r.Content.ReadAsStreamAsync(ct); using var ms=new MemoryStream(); var b=new byte[81920];int got;
                while((got=await input.ReadAsync(b,ct))>0){if(ms.Length+got>MaxImageBytes)return null; ms.Write(b,0,got);}
                if(ms.Length==0)return null; Directory.CreateDirectory(Root);var tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
                // The unique temp file plus an overwriting move means readers never see a
                // half-written image. The finally block removes the temp file if the write fails.
                try{await File.WriteAllBytesAsync(tmp,ms.ToArray(),ct);File.Move(tmp,file,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}return file;
            }
            return null;
        }catch(Exception x)when(x is IOException or UnauthorizedAccessException or HttpRequestException or OperationCanceledException){return null;}
        finally{_gate.Release();}
    }
    public static async Task<(byte[] Data,string ContentType)?> DownloadAsync(HttpClient http,string url,CancellationToken ct,int maxBytes=MaxImageBytes)
    {
        url=Normalize(url); if(url is null)return null;
        for(int i=0;i<5;i++)
        {
            using var r=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,ct);int code=(int)r.StatusCode;
            // An unapproved redirect target throws here, unlike GetAsync, which returns null.
            if(code is >= 300 and < 400 && r.Headers.Location is {} l){url=Normalize(new Uri(new Uri(url),l).AbsoluteUri)??throw new HttpRequestException("Redirect target is not an approved image source",null,r.StatusCode);continue;}
            if(!r.IsSuccessStatusCode||!Allowed(r.RequestMessage?.RequestUri?.AbsoluteUri??url)||r.Content.Headers.ContentLength>maxBytes)return null;
            await using var input=await r.Content.ReadAsStreamAsync(ct);using var ms=new MemoryStream();var b=new byte[81920];int n;while((n=await input.ReadAsync(b,ct))>0){if(ms.Length+n>maxBytes)return null;ms.Write(b,0,n);}
            // The type comes from the bytes, not the response header. If no type is recognised,
            // the result is null.
            var data=ms.ToArray();var type=LibraryCatalog.ImageType(data);return type is null?null:(data,type);
        }
        return null;
    }
    /// <summary>
    /// The optional callback only widens the static list. Without it, only listed hosts pass.
    /// </summary>
    bool TrustedUrl(string value)=>Allowed(value)||Trusted?.Invoke(value)==true;
}
