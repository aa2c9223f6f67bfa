/*
 * Immutable record holding a game's format number, identifiers, display and optional sort names,
 * source details and package list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroVel;

public sealed record GameFolderManifest(
    int Format,
    string GameId,
    string DisplayName,
    string? SortName,
    string SourceTitle,
    GameFolderSource Source,
    IReadOnlyList<GameFolderPackage> Packages);
