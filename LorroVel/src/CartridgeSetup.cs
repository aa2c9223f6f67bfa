using System.Text.Json.Serialization;

namespace LorroVel;

public static class CartridgeSetupSteps
{
    public const string Packages = "packages", Games = "games", Players = "players", Profile = "profile", Features = "features";
    /// <summary>
    /// Order matters: NextStep returns the first step in this array that still needs an answer, and
    /// null once all are done.
    /// </summary>
    public static readonly string[] All = [Packages, Games, Players, Profile, Features];
    /// <summary>
    /// Only these three steps own a CartridgeFolderChoice; Profile and Features have none.
    /// </summary>
    public static bool IsFolder(string id) => id is Packages or Games or Players;
}

/// <summary>
/// Mode starts as "unselected"; a player folder with Mode "pending" is offered again by NextStep.
/// </summary>
public sealed record CartridgeFolderChoice(string Id, string LocationId, string? Root = null, string Mode = "unselected", string Access = "unchecked", string? LibraryId = null, string? PendingMode = null);
public sealed record CartridgeSetupProfile(string Id, string Name, bool Create = false, string[]? PlayerIds = null);
public sealed record CartridgeSetupState(int FormatVersion, string DeviceId, long Revision, CartridgeFolderChoice[] Folders, string[] Completed, CartridgeSetupProfile Profile, string[] Features, string[] Reused, string Activation = "none")
{
    // A pending player retry must come back even though the ordered folder has
    // already reached its settled state. Every other step is complete when its
    // progress entry is present, independent of the folder's current mode.
    [JsonIgnore]
    public string? NextStep => CartridgeSetupSteps.All.FirstOrDefault(id => !Completed.Contains(id, StringComparer.Ordinal) || (id == CartridgeSetupSteps.Players && Folder(id).Mode == "pending"));
    /// <summary>
    /// Single throws when the id is missing or listed twice, so Folders must hold exactly one
    /// choice per folder step; NextStep relies on this for Players.
    /// </summary>
    public CartridgeFolderChoice Folder(string id) => Folders.Single(item => item.Id == id);
    [JsonIgnore]
    public bool RequiresRestart => Activation == "requested";
}


/// <summary>
/// Revision travels with each answer, so it can be checked against the state's Revision.
/// </summary>
public sealed record CartridgeSetupAnswer(string Step, long Revision, string? Root = null, string? Mode = null, string? ProfileId = null, string? Name = null, string[]? Features = null, string? PendingMode = null);
