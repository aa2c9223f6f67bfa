using System;
using System.Collections.Generic;

namespace LorroVel;

/// <summary>
/// A merged catalogue entry for a given title.
/// </summary>
/// <param name="Id">Canonical cartridge id (<see cref="Identity.CartridgeId"/>) — also the <c>cartridge:</c> ModuleRef and cover comb key.</param>
/// <param name="Title">Catalogue display title.</param>
/// <param name="Description">Catalogue description.</param>
/// <param name="Released">Release date, when known.</param>
/// <param name="Genres">Genre tags.</param>
/// <param name="Developers">Developers.</param>
/// <param name="Publishers">Publishers.</param>
/// <param name="Aliases">Alternative titles (e.g. IGDB alternative names), matchable by the resolver.</param>
/// <param name="ExternalIds">Domain-keyed catalogue cross-references, e.g. <c>{ "catalogue-metacritic": "9654",
/// "igdb": "123" }</c> (<see cref="InformationIdentifiers"/>). Lets a cartridge bridge identities across services
/// without re-resolving — the concrete instance of the inter-cartridge pipeline. Empty when unknown.</param>
/// <param name="Sources">Version labels of the per-source rows merged into this entry.</param>
/// <param name="Metacritic">Our own 0-100 composite aggregate score (good-ratio method), cross-source weighted; not
/// an upstream's 0-10. <c>null</c> when no source has critic data.</param>
/// <param name="MetacriticUrl">Link to our cartridge score page
/// (<c>https://scores.example/games/{slug}</c>), or <c>null</c> if there's no catalogue record. The
/// Mcritic prefix and the system-fork copyright footer are added at display time.</param>
/// <param name="ScorePlatform">Id of the platform that supplied the winning score (<c>null</c> if no score).</param>
/// <param name="CoverUrl">Cover art URL from the catalogue (fallback when Lutris isn't installed); read-only reference, never stored.</param>
/// <param name="TrailerUrl">Trailer URL from the catalogue — a public video-site page (e.g. YouTube); read-only reference, never stored.
/// Always playable externally: the host offers it in the system browser when it isn't also a local file.</param>
/// <param name="FieldSources">Explainability map: domain → <see cref="FieldSourceCodes"/> code naming which
/// input(s) carried the field (enrichment fills mark the filled domains, see
/// <see cref="CatalogueEnrichment.EnrichmentFillSource"/>). Empty when no source named an origin; absent domain =
/// unattributed, never inferred. Same "never invent attribution" discipline as <see cref="Metacritic"/>.</param>
/// <param name="ShortDescription">The catalogue's short-form description (IGDB's <c>summary</c>, typically one or two
/// sentences), when one merged in — the second text tier under <see cref="Description"/>, which is often more than a
/// paragraph. <c>null</c> when no input carried one. Documented as a pluginization departure
/// in terms of the system's own presence, which is what the registry column later stores when the tier
/// moves out of the shell's Detail DTO.</param>
/// <param name="Reviews">Per-site critic review scores aggregated into <see cref="Metacritic"/>, one per source
/// that contributed one. Same provenance/privacy/clock rules as Metacritic. Empty when no per-site link is known.</param>
/// <param name="EnrichmentRevision">The revision of this entry's catalogue enrichment that has been folded in
/// (<see cref="Registry.GameIndex.CatalogueEnrichmentRevision"/>) — one 64-bit word on the merged row, which is
/// what the passive side reads instead of the catalogue cartridge's own store (the bypass documented in the system
/// README's *Enrichment revision*). The revision is what the user's catalogue meta-setting changes just before it
/// bumps; a higher number than remembered is the signal to fold the fresh enrichment in. 0 when nothing was folded.</param>
public sealed record GameInformation(
    string Id,
    string Title,
    string Description,
    DateOnly? Released,
    string[] Genres,
    string[] Developers,
    string[] Publishers,
    string[] Aliases,
    Dictionary<string, string> ExternalIds,
    InformationSource[] Sources,
    int? Metacritic = null,
    string? MetacriticUrl = null,
    string? ScorePlatform = null,
    string? CoverUrl = null,
    string? TrailerUrl = null,
    Dictionary<string, string>? FieldSources = null,
    string? ShortDescription = null,
    CriticReview[]? Reviews = null,
    int EnrichmentRevision = 0);
