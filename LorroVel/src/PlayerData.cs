/*
 * Checks player data files before they are accepted and describes each accepted file as a
 * PlayerDataDocument. Parse is the entry point. It checks the relative path and caps the size,
 * then takes the kind from the filename and checks the folder layout for that kind. Next it
 * deserializes the JSON strictly and runs the field rules for that kind, and finally it hashes the
 * raw JSON. Every check throws InvalidDataException on the first failure, so a document is either
 * fully accepted or rejected. The small helpers are shared across kinds, so changing one changes
 * what every kind accepts.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace LorroVel;

public sealed record PlayerProgressInput(
    CurrentProgress Progress,
    IReadOnlyList<PlayerSaveInput> Sources);

public sealed record PlayerDataSnapshot(
    string LibraryId,
    PlayerDataDocument[] Documents,
    PlayerTombstonesDocument Tombstones,
    string Fingerprint);

public sealed record PlayerDataState(
    long Generation,
    string Status,
    string LibraryId,
    int Objects);

public static class PlayerDataFormat
{
    /// <summary>
    /// Format accepts only this exact value, so a document with any other FormatVersion is rejected
    /// rather than migrated.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// The limit is compared with the UTF-8 byte count of the JSON text, so 1,048,576 bytes;
    /// characters outside ASCII count more than once.
    /// </summary>
    public const int MaximumDocumentBytes = 1024 * 1024;
    /// <summary>
    /// Parse also uses this as the cap on how many selected playthroughs a settings document may
    /// list.
    /// </summary>
    public const int MaximumDocuments = 25_000;

    /// <summary>
    /// Disallow makes deserialization throw on any JSON property the target record does not map, so
    /// unknown fields reject the document instead of being dropped.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// The text is parsed twice. The first parse, limited to nesting depth 16, only looks for
    /// repeated property names. The typed deserialization runs after it passes, and a top-level
    /// JSON null ends in InvalidDataException.
    /// </summary>
    public static T Deserialize<T>(string value)
    {
        using var document = JsonDocument.Parse(value, new JsonDocumentOptions { MaxDepth = 16 });
        UniqueProperties(document.RootElement);
        return JsonSerializer.Deserialize<T>(value, Json)
               ?? throw new InvalidDataException("Spillerdatafilen er tom.");
    }

    /// <summary>
    /// The result is 64 lowercase hex characters, which fits the Sha256 rule in Parse: exactly 64
    /// hex digits, in either case.
    /// </summary>
    public static string Hash(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static string Hash(string value) => Hash(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Appends the first 12 hex characters of the id's hash to the slug of the name, so two entries
    /// with the same name but different ids get different results.
    /// </summary>
    public static string Named(string name, string id) =>
        PlaythroughLibrary.Slug(name) + "--" + Hash(id)[..12];

    /// <summary>
    /// Null, empty or whitespace-only values fail, as do values longer than maximum (counted in
    /// UTF-16 characters) or values holding any control character.
    /// </summary>
    public static void Identifier(string value, int maximum = 128)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum ||
            value.Any(char.IsControl))
            throw new InvalidDataException("Spillerdatafilen har en ugyldig identitet.");
    }

    public static void Name(string value, int maximum = 60)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value.Any(char.IsControl))
            throw new InvalidDataException("Spillerdatafilen har et ugyldigt navn.");
    }

    /// <summary>
    /// Only forward slashes may separate segments. Empty segments (leading, trailing or doubled
    /// slashes), "." and "..", trailing dots or spaces, the characters &lt;&gt;:"|?* and reserved
    /// device names are all rejected. A device name is compared against the text before the first
    /// dot, ignoring case, so "Saves/con.txt" fails because "con" matches CON.
    /// </summary>
    public static void RelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 ||
            Path.IsPathRooted(value) || value.Contains(':') || value.Contains('\\') ||
            value.Any(char.IsControl) || value.Split('/').Any(p =>
                p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ') ||
                p.IndexOfAny("<>:\"|?*".ToCharArray()) >= 0 ||
                new[] { "CON", "PRN", "AUX", "NUL" }
                    .Concat(Enumerable.Range(1, 9)
                        .SelectMany(i => new[] { "COM" + i, "LPT" + i }))
                    .Contains(p.Split('.')[0], StringComparer.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Spillerdatafilen har en ugyldig relativ sti.");
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive, so only these five filenames can reach Parse's kind
    /// rules; any other name throws.
    /// </summary>
    public static string KindFor(string filename) => filename switch
    {
        "cartridge.json" => "library",
        "profil.json" => "profile",
        "gruppe.json" => "group",
        "indstillinger.json" => "settings",
        "gennemspilning.json" => "playthrough",
        _ => throw new InvalidDataException("Ukendt spillerdatafil.")
    };

    public static PlayerDataDocument Parse(string relative, string json)
    {
        RelativePath(relative);
        // Size is checked before any JSON parsing, so an oversized file is rejected without being
        // read into a document.
        if (Encoding.UTF8.GetByteCount(json) > MaximumDocumentBytes)
            throw new InvalidDataException("Spillerdatafilen er for stor.");
        var kind = KindFor(relative.Split('/')[^1]);
        var parts = relative.Split('/');
        // && binds tighter than ||, so each kind has its own layout. A library file sits at the
        // root, a playthrough has six segments with "Spil" third, as in
        // "Profiler/a/Spil/b/c/gennemspilning.json". A profile file has three segments under
        // Profiler, a group file three under Spillergrupper, and a settings file three under
        // either.
        if (kind == "library" && parts.Length != 1 ||
            kind == "playthrough" && (parts.Length != 6 || parts[2] != "Spil" ||
                parts[0] is not ("Profiler" or "Spillergrupper")) ||
            kind is "profile" or "group" or "settings" &&
                (parts.Length != 3 || kind == "profile" && parts[0] != "Profiler" ||
                    kind == "group" && parts[0] != "Spillergrupper" ||
                    kind != "profile" && kind != "group" &&
                    parts[0] is not ("Profiler" or "Spillergrupper")))
        {
            throw new InvalidDataException("Spillerdatafilen ligger uden for sin formatplacering.");
        }

        string identity;
        switch (kind)
        {
            case "library":
            {
                var document = Deserialize<PlayerLibraryDocument>(json);
                Format(document.FormatVersion);
                Identifier(document.LibraryId);
                Unique(document.PlayerIds, PlayerGroups.MaximumPlayers);
                identity = document.LibraryId;
                break;
            }
            case "profile":
            {
                var document = Deserialize<PlayerProfileDocument>(json);
                Format(document.FormatVersion);
                Identifier(document.Id);
                Name(document.Name);
                identity = document.Id;
                if (document.LastActive < 0) throw new InvalidDataException("Profilens valgsekvens er ugyldig.");
                // A profile whose id PlayerGroups.IsGroup classifies as a group is rejected, which
                // keeps personal profiles and groups apart.
                if (PlayerGroups.IsGroup(identity))
                    throw new InvalidDataException("En gruppe er ikke en personlig profil.");
                break;
            }
            case "group":
            {
                var document = Deserialize<PlayerGroupDocument>(json);
                Format(document.FormatVersion);
                Identifier(document.Id);
                Name(document.Name);
                Unique(document.PlayerIds, PlayerGroups.MaximumPlayers);
                identity = document.Id;
                // A group needs at least two members, and its id must equal the identity
                // PlayerGroups.Identity derives from those member ids. Each member is wrapped with
                // the same fixed name, so only the ids feed the comparison.
                if (document.PlayerIds.Length < 2 || PlayerGroups.Identity(
                        document.PlayerIds.Select(p => new CartridgeProfile(p, "Spiller")).ToArray())
                        .Id != identity)
                {
                    throw new InvalidDataException("Spillergruppens identitet stemmer ikke med medlemmerne.");
                }
                break;
            }
            case "settings":
            {
                var document = Deserialize<PlayerSettingsDocument>(json);
                Format(document.FormatVersion);
                Identifier(document.OwnerId);
                identity = document.OwnerId;
                // SelectedPlaythroughs must be present and hold at most MaximumDocuments entries
                // with no nulls and no GameId listed twice (ordinal comparison).
                if (document.SelectedPlaythroughs is null ||
                    document.SelectedPlaythroughs.Length > MaximumDocuments ||
                    document.SelectedPlaythroughs.Any(p => p is null) ||
                    document.SelectedPlaythroughs.Select(p => p.GameId)
                        .Distinct(StringComparer.Ordinal).Count() !=
                    document.SelectedPlaythroughs.Length)
                {
                    throw new InvalidDataException("Indstillingerne indeholder gentagne spilvalg.");
                }

                foreach (var selected in document.SelectedPlaythroughs)
                {
                    Identifier(selected.GameId, 512);
                    Identifier(selected.PlaythroughId);
                }

                if (document.Values is not null)
                {
                    // At most 128 keys are allowed. Each key must be 1 to 128 characters with no
                    // control characters, and no key may match PrivateSetting. Each value is then
                    // walked recursively by PortableValue.
                    if (document.Values.Count > 128 ||
                        document.Values.Keys.Any(key => key.Length < 1 || key.Length > 128 ||
                            key.Any(char.IsControl) || PrivateSetting(key)))
                        throw new InvalidDataException(
                            "Credentials og enhedsstier hører ikke til portable profilindstillinger.");
                    foreach (var value in document.Values.Values) PortableValue(value);
                }
                break;
            }
            default:
            {
                var document = Deserialize<PlayerPlaythroughDocument>(json);
                Format(document.FormatVersion);
                Identifier(document.Id);
                Identifier(document.OwnerId);
                Identifier(document.GameId, 512);
                Name(document.Name);
                Name(document.GameName, 512);
                identity = document.Id;
                // Together with the next check, "current" needs exactly one progress entry and
                // "conflict" needs two to 32; progress ids must be distinct and PlayedSeconds not
                // negative.
                if (document.State is not ("current" or "conflict") ||
                    document.Progress is null || document.Progress.Length is < 1 or > 32)
                {
                    throw new InvalidDataException("Gennemspilningens aktuelle fremskridt kunne ikke læses.");
                }

                if (document.Progress.Any(p => p is null) ||
                        document.Progress.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() !=
                        document.Progress.Length || document.PlayedSeconds < 0 ||
                        document.State == "current" && document.Progress.Length != 1 ||
                        document.State == "conflict" && document.Progress.Length < 2)
                {
                    throw new InvalidDataException("Gennemspilningens aktuelle fremskridt kunne ikke læses.");
                }

                // Save paths are compared ignoring case. A "current" entry must use exactly
                // "Saves", and each conflict entry needs its own three-segment path such as
                // "Konflikter/x/Saves".
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var progress in document.Progress)
                {
                    Identifier(progress.Id);
                    Name(progress.Device, 128);
                    RelativePath(progress.SavePath);
                    if (!paths.Add(progress.SavePath) || progress.Files is null ||
                        progress.Files.Length > 100_000 || progress.Files.Any(p => p is null) ||
                        document.State == "current" && progress.SavePath != "Saves" ||
                        document.State == "conflict" &&
                        (!progress.SavePath.StartsWith("Konflikter/", StringComparison.Ordinal) ||
                        progress.SavePath.Split('/').Length != 3 ||
                        !progress.SavePath.EndsWith("/Saves", StringComparison.Ordinal)))
                    {
                        throw new InvalidDataException("Gennemspilningens saves har en ugyldig placering.");
                    }

                    // Within one progress entry, file paths must be distinct ignoring case, byte
                    // counts not negative and hashes exactly 64 hex digits.
                    var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var file in progress.Files)
                    {
                        RelativePath(file.Path);
                        if (!files.Add(file.Path) || file.Bytes < 0 || file.Sha256 is null
                            || file.Sha256.Length != 64 || file.Sha256.Any(c => !Uri.IsHexDigit(c)))
                        {
                            throw new InvalidDataException("Gennemspilningens savebeskrivelse er ugyldig.");
                        }
                    }
                }

                if (document.LastPublishedProgressId is not null)
                    Identifier(document.LastPublishedProgressId);
                break;
            }
        }
        // The fingerprint is the hash of the JSON text exactly as received, so any whitespace
        // change gives a different hash.
        return new PlayerDataDocument(kind, identity, relative, json, Hash(json));
    }

    public static void Format(int version)
    {
        if (version != Version)
            throw new InvalidDataException("Spillerdataformatet kræver en kompatibel appversion.");
    }

    /// <summary>
    /// A null array fails here, as do more than maximum entries or an entry repeated under ordinal
    /// comparison; each entry must also pass Identifier.
    /// </summary>
    private static void Unique(string[] values, int maximum)
    {
        if (values is null || values.Length > maximum ||
            values.Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new InvalidDataException("Spillerdatafilen indeholder gentagne identiteter.");
        foreach (var value in values) Identifier(value);
    }

    /// <summary>
    /// The walk goes through objects and arrays, rejecting private keys at any level and nesting
    /// deeper than 8 below the starting value. Strings over 4096 characters, fully qualified paths,
    /// UNC-style "\\" prefixes and drive forms like "C:/x" are also rejected. Numbers and booleans
    /// pass.
    /// </summary>
    private static void PortableValue(JsonElement value, int depth = 0)
    {
        if (depth > 8)
            throw new InvalidDataException("De portable indstillinger er for komplekse.");
        if (value.ValueKind == JsonValueKind.Object)
            foreach (var property in value.EnumerateObject())
            {
                if (PrivateSetting(property.Name))
                {
                    throw new InvalidDataException(
                        "Credentials og enhedsstier hører ikke til portable profilindstillinger.");
                }
                PortableValue(property.Value, depth + 1);
            }
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) PortableValue(item, depth + 1);
        if (value.ValueKind == JsonValueKind.String && value.GetString() is { } text &&
            (text.Length > 4096 || Path.IsPathFullyQualified(text) || text.StartsWith("\\\\", StringComparison.Ordinal) ||
             text.Length >= 3 && char.IsAsciiLetter(text[0]) &&
             text[1] == ':' && (text[2] == '/' || text[2] == '\\')))
        {
            throw new InvalidDataException("Enhedens stier hører ikke til portable profilindstillinger.");
        }
    }

    private static bool PrivateSetting(string key)
    {
        // Underscores and hyphens are removed first, so "api_key" becomes "apikey" and matches,
        // and "user-pin" becomes "userpin" and fails the "pin" ending check. Any key ending in
        // "pin" fails, "spin" included.
        key = key.Replace("_", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal);
        return new[]
            {
                "secret", "token", "password", "apikey", "credential", "executable",
                "displayid", "audioid"
            }.Any(part => key.Contains(part, StringComparison.OrdinalIgnoreCase)) ||
            key.Equals("pin", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("pin", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("pinCode", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("pinHash", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Property names are compared ordinally, so "Name" and "name" count as different here; nested
    /// objects and array items are checked at every depth.
    /// </summary>
    private static void UniqueProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("Spillerdatafilen har gentagne JSON-felter.");
                UniqueProperties(property.Value);
            }
        }
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) UniqueProperties(item);
    }
}
