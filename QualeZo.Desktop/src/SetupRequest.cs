using LorroVel;

namespace QualeZo.Desktop;

/// <summary>
/// Builds the setup pipe requests. The host rebuilds each operation from only the fields it may
/// carry and compares the records, so every request here sets exactly those fields and no other.
/// </summary>
internal static class SetupRequest
{
    public static CartridgeRequest Status() => new(1, "setup.status");

    public static CartridgeRequest Profiles(int offset) =>
        new(1, "setup.profiles", SetupProfileOffset: offset);

    public static CartridgeRequest Answer(CartridgeSetupAnswer answer) =>
        new(1, "setup.answer", SetupAnswer: answer);

    /// <summary>
    /// "setup.folder.open" shows the folder; "setup.folder.connect" tries a folder that was
    /// unavailable again.
    /// </summary>
    public static CartridgeRequest Folder(string operation, long revision, string folderId) =>
        new(1, operation, SetupRevision: revision, FolderId: folderId);

    /// <summary>
    /// The confirmation is null on the first try; the host answers with one when running
    /// activities must be closed first.
    /// </summary>
    public static CartridgeRequest Activate(long revision, string? confirmation) =>
        new(1, "setup.activate", SetupRevision: revision, ConfirmationId: confirmation);

    public static CartridgeRequest Restart(long revision, string confirmation) =>
        new(1, "setup.restart", SetupRevision: revision, ConfirmationId: confirmation);

    /// <summary>
    /// The three folder steps are answered and no player folder waits to be connected again.
    /// </summary>
    public static bool IsFoldersComplete(CartridgeSetupSnapshot setup) =>
        CartridgeSetupSteps.All.Where(CartridgeSetupSteps.IsFolder)
            .All(step => setup.State.Completed.Contains(step, StringComparer.Ordinal))
        && setup.State.Folder(CartridgeSetupSteps.Players).Mode != "pending";

    /// <summary>
    /// Every step is answered and the choices are active; nothing is left for the wizard to ask.
    /// </summary>
    public static bool IsFinished(CartridgeSetupSnapshot setup) =>
        setup.State.NextStep is null && setup.State.Activation == "active";
}
