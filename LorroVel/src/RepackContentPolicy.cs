using System.Text.RegularExpressions;

namespace LorroVel;

/// <summary>
/// Recognises the separately selectable payloads of a repack, such as "fg-optional-bonus.bin" or
/// "fg-selective-french.bin", and the languages they carry.
/// </summary>
public static class RepackContentPolicy
{
    static readonly Regex Payload = new(@"(?i)^(?:fg[-_])?(?:optional|selective)[-_].+\.bin$", RegexOptions.None, TimeSpan.FromSeconds(1));
    static readonly Dictionary<string, string> Languages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["english"] = "English", ["french"] = "French", ["german"] = "German", ["spanish"] = "Spanish",
        ["latam"] = "Latin American Spanish", ["italian"] = "Italian", ["russian"] = "Russian", ["polish"] = "Polish",
        ["portuguese"] = "Portuguese", ["brazilian"] = "Brazilian Portuguese", ["japanese"] = "Japanese", ["korean"] = "Korean",
        ["chinese"] = "Chinese", ["czech"] = "Czech", ["turkish"] = "Turkish", ["hungarian"] = "Hungarian",
        ["dutch"] = "Dutch", ["swedish"] = "Swedish", ["danish"] = "Danish", ["norwegian"] = "Norwegian",
        ["finnish"] = "Finnish", ["arabic"] = "Arabic", ["thai"] = "Thai", ["ukrainian"] = "Ukrainian",
        ["greek"] = "Greek", ["romanian"] = "Romanian",
    };

    /// <summary>An optional or selective payload file that the user may leave out.</summary>
    public static bool IsSeparatePayload(string fileName) => Payload.IsMatch(fileName);

    /// <summary>A separate payload that names at least one language.</summary>
    public static bool IsLanguagePayload(string fileName) => IsSeparatePayload(fileName) && PayloadLanguages(fileName).Length > 0;

    /// <summary>
    /// Languages named in the file name, in file-name order; "brazilian-portuguese" is one
    /// language.
    /// </summary>
    public static string[] PayloadLanguages(string fileName)
    {
        var words = Path.GetFileNameWithoutExtension(fileName).Split(['-', '_', '.', ' '], StringSplitOptions.RemoveEmptyEntries);
        var brazilian = words.Contains("brazilian", StringComparer.OrdinalIgnoreCase);
        return [.. words.Where(word => !(brazilian && word.Equals("portuguese", StringComparison.OrdinalIgnoreCase)))
            .Select(word => Languages.GetValueOrDefault(word)).OfType<string>().Distinct()];
    }
}
