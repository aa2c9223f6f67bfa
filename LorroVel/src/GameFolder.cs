/*
 * Immutable record pairing a folder path with its manifest; equality compares both.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroVel;

public sealed record GameFolder(string Path, GameFolderManifest Manifest);
