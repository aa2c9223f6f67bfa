using System.ComponentModel;
using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeSetupBackend
{
    /// <summary>
    /// The setup wizard's reads and answers. Every reply carries the saved setup as it now stands,
    /// so the wizard always shows the stored choices. Reading the status starts the setup when the
    /// device has none yet; the other operations need a started setup. A refused answer or folder
    /// action keeps the choices and explains why in the message.
    /// </summary>
    private CartridgeReply HandleForeground(CartridgeRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        CartridgeSetupState? state;
        try
        {
            state = request.Operation == "setup.status" ? setup.Status() ?? setup.Start() : setup.Status();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return new CartridgeReply(false, "setup_review_required",
                "Opsætningsfilen kunne ikke læses. Den er bevaret til gennemgang.");
        }
        if (state is null)
            return new CartridgeReply(false, "setup_unavailable");
        try
        {
            switch (request.Operation)
            {
                case "setup.status":
                    return new CartridgeReply(true, "setup", Setup: Snapshot(state, false, 0));
                case "setup.profiles":
                    return new CartridgeReply(true, "setup", Setup: Snapshot(state, false, request.SetupProfileOffset));
                case "setup.answer":
                    if (request.SetupAnswer is null)
                        return new CartridgeReply(false, "invalid_setup_request");
                    var answered = setup.Answer(request.SetupAnswer);
                    return new CartridgeReply(true, "setup_answered", Setup: Snapshot(answered, false, 0));
            }
            // Folder actions name the revision they were shown with, so an action never reaches a
            // folder that was changed in another window meanwhile.
            if (request.SetupRevision != state.Revision)
                return new CartridgeReply(false, "setup_choice_changed",
                    "Åbn opsætningen igen for at læse de gemte valg.", Setup: Snapshot(state, false, 0));
            if (request.FolderId is null || !CartridgeSetupSteps.IsFolder(request.FolderId))
                return new CartridgeReply(false, "invalid_setup_request");
            var folder = state.Folder(request.FolderId);
            if (folder.Root is null)
                return new CartridgeReply(false, "setup_folder_missing", "Vælg først en mappe.",
                    Setup: Snapshot(state, false, 0));
            try
            {
                if (request.Operation == "setup.folder.open")
                {
                    folders.Open(folder.Root);
                    return new CartridgeReply(true, "setup_folder_opened", Setup: Snapshot(state, false, 0));
                }
                folders.Connect(folder.Root);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new CartridgeReply(false, "setup_folder_cancelled", "Forbindelsen blev annulleret.",
                    Setup: Snapshot(state, false, 0));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or Win32Exception or PlatformNotSupportedException or ArgumentException)
            {
                return new CartridgeReply(false, "setup_folder_unavailable",
                    "Mappen kan ikke nås. Tilslut drevet eller netværket, og prøv igen.", Setup: Snapshot(state, false, 0));
            }
            // Reading the profiles with review settles a pending player folder that can be
            // reached again; the state is read afterwards so the reply shows the settled folder.
            setup.ProfilesFor(state, true);
            return new CartridgeReply(true, "setup_folder_connected", Setup: Snapshot(setup.Status() ?? state, false, 0));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or InvalidDataException or DirectoryNotFoundException)
        {
            // The setup gives its reasons in Danish (a changed revision, a folder that cannot be
            // used, an unknown profile).
            return new CartridgeReply(false, "setup_choice_rejected", exception.Message, Setup: Current());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new CartridgeReply(false, "setup_choice_rejected",
                "Mappen kunne ikke bruges. Kontrollér adgangen og prøv igen.", Setup: Current());
        }
    }

    /// <summary>The saved setup for a refusal, or none when it cannot be read.</summary>
    private CartridgeSetupSnapshot? Current()
    {
        try { return setup.Status() is { } state ? Snapshot(state, false, 0) : null; }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }
}
