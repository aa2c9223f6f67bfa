/*
 * Work item tying a numeric id and scope string to one game upload.
 */
namespace LorroVel;

public sealed record LibraryWork(long Id, string Scope, LibraryGameUpload Game);
