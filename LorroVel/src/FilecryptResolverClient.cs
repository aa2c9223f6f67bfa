/*
 * Fetches a Filecrypt container page and pulls its download links from input fields. It uses
 * either a plain urls field or a jk script plus crypted data, and passes them to
 * FilecryptLinkResolver.Decode. It returns null when the page is over two million characters,
 * lists more than one distinct password, or lacks usable link fields.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace LorroVel;

public sealed class FilecryptResolverClient(HttpClient http)
{
    private readonly HttpClient client = http;

    public async Task<string[]?> TryResolveAsync(string source, CancellationToken ct)
        => (await TryResolvePackageAsync(source, ct))?.Links;

    public async Task<FilecryptResolution?> TryResolvePackageAsync(string source, CancellationToken ct)
    {
        // A source that is not a Filecrypt link throws instead of returning null, which sets a bad
        // argument apart from an unresolvable page.
        if (!StoreLinks.Filecrypt(source))
        {
            throw new ArgumentException("Ugyldig Filecrypt-container.");
        }
        var html = await client.GetStringAsync(source, ct);
        if (html.Length > 2_000_000)
        {
            return null;
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Fields are matched case-insensitively, and a later input with the same name overwrites
        // an earlier one.
        foreach (var input in Regex.Matches(html, "<input\\b[^>]*>", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)).Cast<Match>())
        {
            var attributes = Regex.Matches(input.Value, "([a-z]+)\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2))
                .Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => System.Net.WebUtility.HtmlDecode(m.Groups[2].Value));
            if (attributes.TryGetValue("name", out var name) && attributes.TryGetValue("value", out var value))
            {
                fields[name] = value;
            }
        }
        var passwords = (fields.GetValueOrDefault("passwords") ?? "")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Distinct()
            .ToArray();
        // For example, "a\na" gives one password, "a\nb" gives two and returns null, and an empty
        // field gives a null password.
        if (passwords.Length > 1)
        {
            return null;
        }
        // A non-empty plain urls field takes precedence over the jk and crypted pair.
        if (fields.TryGetValue("urls", out var urls) && !string.IsNullOrWhiteSpace(urls))
        {
            return new(FilecryptLinkResolver.Decode(urls, null, null), passwords.SingleOrDefault());
        }
        if (!fields.TryGetValue("jk", out var jk) || !fields.TryGetValue("crypted", out var crypted))
        {
            return null;
        }
        // The key is the 32 hex characters quoted after return in the jk script; a script without
        // one yields null.
        var key = Regex.Match(jk, "return\\s*[\"']([a-f0-9]{32})[\"']", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
        return key.Success ? new(FilecryptLinkResolver.Decode(null, key.Groups[1].Value, crypted), passwords.SingleOrDefault()) : null;
    }
}
