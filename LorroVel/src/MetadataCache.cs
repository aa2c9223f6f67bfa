/*
 * Declares the immutable records for cached game metadata and the provider and id pair that names
 * a metadata source.
 */
namespace LorroVel;

/// <summary>
/// Record equality treats two identities as equal when Provider and Id match.
/// </summary>
public sealed record MetadataIdentity(string Provider, string Id);

/// <summary>Cached public metadata shown by the local library.</summary>
public sealed record GameMetadata(string GameId, string Title, string Description, string Released, string[] Genres, string Website, string ArtworkPath, DateTimeOffset UpdatedUtc, int? SourceId = null, GameInformation? Information = null, MetadataIdentity? SelectedSource = null, GameInformation? LegacyInformation = null);
