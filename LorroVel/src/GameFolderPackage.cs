/*
 * Immutable package record with its file list; version, variant and BaselineInfoHash are optional,
 * and BaselineInfoHash defaults to null when omitted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroVel;

public sealed record GameFolderPackage(
    string PackageId,
    string Kind,
    string Path,
    string? Version,
    string? RequiredVersion,
    string? Variant,
    IReadOnlyList<GameFolderFile> Files,
    string? BaselineInfoHash = null);
