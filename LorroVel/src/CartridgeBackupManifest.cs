/*
 * Immutable records that describe a cartridge backup: a manifest listing local save heads, missing
 * items and current save files, a status that wraps that manifest, and a table export whose rows
 * are raw JSON values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroVel;

public sealed record CartridgeBackupManifest(
    int FormatVersion,
    string BackupId,
    string LibraryId,
    DateTimeOffset CreatedUtc,
    string PlayerCoverage,
    BackupLocalHead[] LocalSaves,
    BackupMissing[] Missing,
    CurrentSaveFile[] Files)
{
    /// <summary>
    /// Derived from other fields, so it is left out of JSON. It is true only when coverage is
    /// exactly "source_and_local" (case-sensitive) and nothing is listed as missing.
    /// </summary>
    [JsonIgnore]
    public bool CompleteCurrentData => PlayerCoverage == "source_and_local" && Missing.Length == 0;
}

public sealed record BackupLocalHead(string OperationId, string PlaythroughId, bool IsHead, bool JournalOnly = false);
public sealed record BackupMissing(string Kind, string RelativePath);

public sealed record CartridgeBackupStatus(string BackupId, string State, string Destination, CartridgeBackupManifest Manifest);

public sealed record BackupMetadataTable(
    int FormatVersion,
    string Database,
    string Table,
    string[] Columns,
    JsonElement[][] Rows);
