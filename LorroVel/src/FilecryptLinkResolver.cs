/*
 * Turns a Click'n'Load style export into file host links, then narrows them to one complete
 * mirror. Decode takes the plain link list or decrypts the AES payload, upgrades plain http links
 * to https and requires every link to pass StoreLinks.Download. SelectMirror groups those links by
 * normalized host and picks a host whose links cover exactly the listed files. It falls back to
 * all links whenever the file list doesn't line up.
 */
using System.Security.Cryptography;
using System.Text;

namespace LorroVel;

/// <summary>
/// A per-file row naming its host, which SelectMirror matches to links by normalized host.
/// </summary>
public sealed record FilecryptFile(string Name, string Host);

public static class FilecryptLinkResolver
{
    public static string[] Decode(string? urls, string? key, string? crypted)
    {
        var data = urls ?? "";
        if (string.IsNullOrWhiteSpace(data))
        {
            // The key must be 32 hex characters, giving a 16-byte AES-128 key that also serves as
            // the IV.
            if (key?.Length != 32 || crypted is null || crypted.Length > 1_000_000) throw new InvalidDataException("Ugyldig Click'n'Load-eksport.");
            using var aes = Aes.Create(); aes.Key = Convert.FromHexString(key); aes.IV = aes.Key; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.None;
            // Spaces are restored to '+' because form encoding turns plus signs into spaces.
            using var decryptor = aes.CreateDecryptor(); var encrypted = Convert.FromBase64String(crypted.Replace(' ', '+'));
            data = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length)).TrimEnd('\0');
            // With cipher padding off, a final character in 1..16 is treated as block padding, and
            // all trailing copies of it are removed.
            if (data.Length > 0 && data[^1] is >= '\x01' and <= '\x10') data = data.TrimEnd(data[^1]);
        }
        if (data.Length > 1_000_000) throw new InvalidDataException("Linkeksporten er for stor.");
        // Lines are trimmed, upgraded where possible and deduplicated by exact text, keeping
        // first-seen order.
        var links = data.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Select(s => SecureHostLink(s.Trim())).Distinct(StringComparer.Ordinal).ToArray();
        // An empty list, more than 500 links or any unrecognized link rejects the whole export.
        if (links.Length is < 1 or > 500 || links.Any(l => !StoreLinks.Download(l))) throw new InvalidDataException("Eksporten indeholder ukendte filhosterlinks.");
        return links;
    }

    private static string SecureHostLink(string link)
    {
        // Only plain http on the default port without user info is upgraded, and the https form is
        // kept only if it is itself accepted.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && uri.IsDefaultPort && uri.UserInfo.Length == 0)
        {
            var secure = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri.AbsoluteUri;
            if (StoreLinks.Download(secure)) return secure;
        }
        return link;
    }

    public static string[] SelectMirror(IReadOnlyList<string> links, IReadOnlyList<FilecryptFile>? files)
    {
        // Invalid or missing file rows return a copy of the links unchanged.
        if (files is not { Count: >= 1 and <= 500 } || files.Any(f => f is null || string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 240 || f.Name.Any(char.IsControl) || string.IsNullOrWhiteSpace(f.Host) || !StoreLinks.Download("https://" + f.Host + "/"))) return [.. links];
        var byHost = links.GroupBy(l => Host(new Uri(l).Host)).ToArray();
        // With a single host there is nothing to choose, and file rows must pair with links one to
        // one.
        if (byHost.Length < 2 || files.Count != links.Count) return [.. links];
        var rows = files.GroupBy(f => Host(f.Host)).ToDictionary(g => g.Key, g => g.Select(f => f.Name.Trim()).ToArray());
        // Each link host must have exactly as many file rows as it has links.
        if (rows.Count != byHost.Length || byHost.Any(g => !rows.TryGetValue(g.Key, out var names) || names.Length != g.Count())) return [.. links];
        var entire = files.Select(f => f.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Samme filer - ellers er mirrors ikke identiske.
        var complete = byHost.Where(g => rows[g.Key].Length == entire.Count && entire.SetEquals(rows[g.Key])).OrderBy(g => g.Key == "fuckingfast.co" ? 0 : g.Key == "datanodes.to" ? 1 : 2).FirstOrDefault();
        // A host qualifies only if its names equal the full distinct set with no repeats. Ranked
        // hosts come first, others keep their grouping order, and the chosen host's links keep
        // their input order. Example: hosts A and B with 2 links each, both listing x and y, both
        // qualify.
        return complete?.ToArray() ?? [.. links];
    }
    internal static string Host(string host) => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..].ToLowerInvariant() : host.ToLowerInvariant();
}

public sealed record FilecryptResolution(string[] Links, string Password);
