/*
 * Game details: title, description, release text and genres are required, while the other fields
 * default to null.
 */
namespace LorroVel;

public sealed record LibraryGameMetadata(
    string Title,
    string Description,
    string Released,
    string[] Genres,
    string? Website = null,
    int? SourceId = null,
    GameInformation? Information = null,
    string? UserTitle = null,
    string? SortName = null);
