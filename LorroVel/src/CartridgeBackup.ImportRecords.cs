/*
 * Private record types for CartridgeBackup's owner, transfer and import-intent data, each carrying
 * a format version; records compare by value, field by field.
 */
namespace LorroVel;

public sealed partial class CartridgeBackup
{
    private sealed record Owner(int FormatVersion, string OperationId, string BackupId, string ManifestHash);
    private sealed record Transfer(int FormatVersion, string OperationId, string RelativePath, string AttemptId, string State);
    /// <summary>
    /// DeviceOwned is false unless a caller passes it explicitly.
    /// </summary>
    private sealed record ImportIntent(int FormatVersion, string ImportId, string Source, string Destination, string BackupId, string ManifestHash, string State, string DestinationIdentity, bool DeviceOwned = false);
}
