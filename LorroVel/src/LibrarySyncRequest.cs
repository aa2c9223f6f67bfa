/*
 * Request bundling game uploads; release checking stays off unless set true.
 */
namespace LorroVel;

public sealed record LibrarySyncRequest(LibraryGameUpload[] Games, bool CheckReleases = false);
