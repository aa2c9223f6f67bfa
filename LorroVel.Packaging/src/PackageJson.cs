using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroVel.Packaging;

/// <summary>
/// The one JSON form for every package file: camelCase names, enums as camelCase text, no
/// indentation. Writing is deterministic for a given value, because byte equality of two writes is
/// how "same catalog" and "same manifest" are decided. Reading is strict: unknown fields, repeated
/// fields, a null document and anything over the size limit are refused.
/// </summary>
public static class PackageJson
{
    public const int DefaultMaximumBytes = 4 * 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        MaxDepth = 32,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
    };

    public static byte[] Write<T>(T value)
        => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static T Read<T>(ReadOnlySpan<byte> utf8, int maximumBytes = DefaultMaximumBytes)
    {
        if (maximumBytes <= 0 || utf8.Length == 0 || utf8.Length > maximumBytes)
            throw new PackageException("package_json_size");
        try
        {
            var value = JsonSerializer.Deserialize<T>(utf8, Options);
            // A literal null is refused for plain elements as well as for objects.
            if (value is null or JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined })
                throw new PackageException("package_json_invalid");
            return value;
        }
        catch (JsonException) { throw new PackageException("package_json_invalid"); }
        // A value the constructor refuses, or a number outside its type, is a bad document too.
        catch (ArgumentException) { throw new PackageException("package_json_invalid"); }
        catch (FormatException) { throw new PackageException("package_json_invalid"); }
        catch (InvalidOperationException) { throw new PackageException("package_json_invalid"); }
    }
}
