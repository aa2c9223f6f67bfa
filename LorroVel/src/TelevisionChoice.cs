namespace LorroVel;

/// <summary>
/// One HA-exposed television media player, contract-shaped for the carousel.
/// </summary>
/// <param name="Sources">The player's HA source_list verbatim, for the
/// device-to-source map's dropdowns. Null when nothing is connected to HA or
/// the player reports no source_list.</param>
public sealed record TelevisionChoice(string EntityId, string Name, IReadOnlyList<string>? Sources = null);
