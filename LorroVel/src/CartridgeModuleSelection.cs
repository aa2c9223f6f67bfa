/*
 * Reads the device's bundled module-selection JSON, validates it, and turns its module ids into a
 * CartridgeFeatures flag set. LoadBundled reads the file with a size cap, then checks for
 * duplicate keys, then deserializes strictly, and calls Features to validate and map the ids. It
 * passes the resulting features, or a legacy fallback, to CartridgeModules.Resolve together with
 * the installed module definitions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroVel
{
    public sealed record CartridgeModuleSelection(
        int FormatVersion,
        IReadOnlyList<string> Enabled)
    {
        public const string FileName = "cartridge-modules.json";
        /// <summary>
        /// Disallowing unmapped members makes any unknown property name fail deserialization
        /// instead of being silently dropped.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };

        public CartridgeFeatures Features()
        {
            // Only format version 1 is accepted, and every id must be unique under ordinal,
            // case-sensitive comparison, so ["sofa","sofa"] is rejected.
            if (
                FormatVersion != 1
                || Enabled is null
                || Enabled.Distinct(StringComparer.Ordinal).Count() != Enabled.Count
            )
            {
                throw new InvalidDataException("Cartridges funktionsvalg er ugyldigt.");
            }

            // An empty Enabled list passes validation and yields None.
            var result = CartridgeFeatures.None;
            foreach (var id in Enabled)
            {
                // Each id ORs in one flag, and any id outside the four listed aborts the whole
                // selection.
                result |= id switch
                {
                    "sofa" => CartridgeFeatures.Sofa,
                    "store" => CartridgeFeatures.Store,
                    "sharing" => CartridgeFeatures.Sharing,
                    "home-assistant" => CartridgeFeatures.HomeAssistant,
                    _ => throw new InvalidDataException("Ukendt Cartridge-funktion.")
                };
            }
            return result;
        }

        public static CartridgeBootstrapPlan LoadBundled(string deviceRoot, string? programRoot = null)
        {
            var path = Path.Combine(deviceRoot, FileName);
            CartridgeModuleSelection? selection;
            try
            {
                // Sharing read, write and delete lets other processes keep working on the file
                // while it is read here.
                using var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // Asking for 16385 bytes detects oversize files: a full buffer means the file
                // holds at least that much, so only files of 16384 bytes or less are accepted.
                var bytes = new byte[16 * 1024 + 1];
                var count = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
                if (count == bytes.Length)
                    throw new InvalidDataException("Funktionsvalget er for stort.");
                using var document = JsonDocument.Parse(bytes.AsMemory(0, count), default);
                // This pre-parse rejects a non-object root or a repeated top-level property name
                // before the typed deserializer sees the bytes.
                if (
                    document.RootElement.ValueKind != JsonValueKind.Object
                    || document.RootElement.EnumerateObject()
                        .Select(p => p.Name)
                        .Distinct(StringComparer.Ordinal)
                        .Count()
                        != document.RootElement.EnumerateObject().Count()
                )
                {
                    throw new InvalidDataException("Funktionsvalget har gentagne eller ugyldige felter.");
                }
                selection =
                    JsonSerializer.Deserialize<CartridgeModuleSelection>(bytes.AsSpan(0, count), Json)
                    ?? throw new InvalidDataException("Funktionsvalget mangler.");
            }
            catch (FileNotFoundException)
            {
                // Only a missing file or directory counts as absent; parse and validation errors
                // still propagate to the caller.
                selection = null;
            }
            catch (DirectoryNotFoundException)
            {
                selection = null;
            }
            // Legacy packages had no module selection and supplied all shipped
            // bindings. If their databases already live in /Data, do not
            // retroactively erase supported user data.
            var fallback = selection?.Features()
                ?? (File.Exists(Path.Combine(deviceRoot, "catalog.sqlite"))
                    || File.Exists(Path.Combine(deviceRoot, "profiles.sqlite"))
                        ? CartridgeFeatures.Sofa | CartridgeFeatures.Store
                          | CartridgeFeatures.Sharing | CartridgeFeatures.HomeAssistant
                        : CartridgeFeatures.None);
            return CartridgeModules.Resolve(CartridgeInstalledModules.Definitions(programRoot ?? CartridgePaths.ApplicationRoot), fallback);
        }
    }
}
