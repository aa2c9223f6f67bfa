namespace LorroVel.Packaging;

/// <summary>
/// What the running bootstrap can host: the catalog platform (for example "win-x64"), the core
/// module contract, the pipe contract and the data schema currently on disk. A package fits only
/// when its platform and both contracts match exactly and the schema lies in its readable range.
/// </summary>
public sealed record PackageCompatibility(string Platform, int CoreContract, int PipeContract, int DataSchema);
