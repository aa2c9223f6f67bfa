/*
 * Game entry identified by key and title, with optional post id and metadata.
 */
namespace LorroVel;

public sealed record LibraryGameUpload(
    string Key,
    string Title,
    long? PostId = null,
    LibraryGameMetadata? Metadata = null);
