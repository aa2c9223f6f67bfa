using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using LorroVel;

namespace QualeZo.Desktop;

/// <summary>
/// The setup wizard shown inside the settings page: the three folders, the player profile and the
/// optional features, then the controlled restart that activates the choices. Every answer goes to
/// the host through the setup callback, and each reply's snapshot is what the next page shows, so
/// the panel keeps no choice of its own beyond the feature toggles being edited. It can be driven
/// by mouse, keyboard or a game controller (Navigate).
/// </summary>
public sealed class CartridgeSetupPanel : UserControl, IDisposable
{
    private static readonly string[] FeatureIds = ["sofa", "store", "sharing", "home-assistant"];
    private static readonly IBrush Surface = new SolidColorBrush(Color.Parse("#1C2742"));
    private static readonly IBrush SurfaceHover = new SolidColorBrush(Color.Parse("#2B3B66"));

    // A setup left unfinished when its panel went away without the user closing it; the window
    // picks it up the next time it opens.
    private static Task<CartridgeSetupSnapshot?>? _deferred;

    private readonly Func<CartridgeRequest, CancellationToken, Task<CartridgeReply>> _setup;
    private readonly Func<string, string?, Task<string?>> _pickFolder;
    private readonly Func<string, string, Task<string?>> _askText;
    private readonly Action<CartridgeSetupPanel, string, bool> _addButton;
    private readonly Action _close;
    private readonly double _helpFontSize, _statusFontSize, _fieldFontSize;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly StackPanel _content = new() { Spacing = 14 };
    private readonly List<Button> _buttons = new();
    private Panel? _target;
    private CartridgeSetupSnapshot? _snapshot;
    private HashSet<string>? _features;
    private string? _page, _message, _confirmation;
    private bool _folders, _busy, _closed, _restarting, _disposed;
    private Func<Task>? _back;
    private Task? _operation;
    private int _focus = -1;

    public CartridgeSetupPanel(
        Func<CartridgeRequest, CancellationToken, Task<CartridgeReply>> setup,
        Func<string, string?, Task<string?>> pickFolder,
        Func<string, string, Task<string?>> askText,
        Action<CartridgeSetupPanel, string, bool> addButton,
        Action close,
        double padding, double helpFontSize, double statusFontSize, double fieldFontSize)
    {
        _setup = setup;
        _pickFolder = pickFolder;
        _askText = askText;
        _addButton = addButton;
        _close = close;
        _helpFontSize = helpFontSize;
        _statusFontSize = statusFontSize;
        _fieldFontSize = fieldFontSize;
        // The wizard draws on its own dark surface in either theme, so the host's white tutorial
        // buttons and the white text stay readable.
        Foreground = Brushes.White;
        Content = new Border
        {
            Background = Surface,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(padding),
            Child = _content
        };
        // The shared button style lightens the template on hover, which would hide white text.
        Styles.Add(new Style(selector => selector.OfType<Button>().Class("Setup").Class(":pointerover")
            .Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, SurfaceHover) }
        });
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Navigate("back");
        };
    }

    public event Action? FoldersRequested;
    public event Action? Rebuilt;

    /// <summary>
    /// Returns, once, the setup that a panel left unfinished when it was taken down without the
    /// user closing it, after that panel's last request has settled; null when none is waiting.
    /// </summary>
    public static async Task<CartridgeSetupSnapshot?> WaitForDeferredSetupAsync()
    {
        var deferred = Interlocked.Exchange(ref _deferred, null);
        return deferred is null ? null : await deferred;
    }

    /// <summary>
    /// Folder mode opens on the three folders; otherwise the wizard opens on the next open step,
    /// or on the saved choices when every step is answered. Without an initial snapshot the
    /// current one is read from the host.
    /// </summary>
    public async Task ShowAsync(bool folders, CartridgeSetupSnapshot? initial = null)
    {
        // A panel on screen replaces whatever setup an earlier panel left behind.
        _deferred = null;
        _folders = folders;
        _page = null;
        if (initial is not null)
        {
            _snapshot = initial;
            Render();
            return;
        }
        Render();
        await RunAsync(() => SendAsync(SetupRequest.Status()));
    }

    /// <summary>
    /// Controller and keyboard navigation: up/left and down/right move the focus through the
    /// page's buttons, accept presses the focused one and back returns to the previous page.
    /// </summary>
    public void Navigate(string action)
    {
        if (_disposed) return;
        switch (action)
        {
            case "up" or "left": MoveFocus(-1); break;
            case "down" or "right": MoveFocus(1); break;
            case "accept":
                if (FocusedIndex() is var index && index >= 0 && _buttons[index].IsEffectivelyEnabled)
                    _buttons[index].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                break;
            case "back":
                if (!_busy && _back is { } back) _ = RunAsync(back);
                break;
        }
    }

    /// <summary>
    /// Adds a button to the part of the page being built. The default button is the one Enter
    /// presses and the one that gets the focus when the page appears.
    /// </summary>
    public Button AddSetupButton(string label, bool setDefault, IBrush foreground, IBrush background)
    {
        var button = new Button
        {
            Content = label,
            IsDefault = setDefault,
            Foreground = foreground,
            Background = background,
            BorderBrush = foreground,
            FontSize = _fieldFontSize,
            MinHeight = 44,
            Margin = new Thickness(0, 0, 10, 10),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Classes.Add("Setup");
        AutomationProperties.SetName(button, label);
        (_target ?? _content).Children.Add(button);
        _buttons.Add(button);
        // Pointer and keyboard focus count too, so the controller continues from where it is.
        button.GotFocus += (_, _) => _focus = _buttons.IndexOf(button);
        return button;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        // Leaving the page in the middle of setup defers it; closing it or restarting does not.
        if (!_closed && !_restarting) _deferred = SettleAsync(_operation, () => _snapshot);
        _lifetime.Dispose();
    }

    private static async Task<CartridgeSetupSnapshot?> SettleAsync(Task? operation, Func<CartridgeSetupSnapshot?> latest)
    {
        if (operation is not null)
        {
            try { await operation; }
            catch (Exception) { }
        }
        return latest() is { } snapshot && !SetupRequest.IsFinished(snapshot) ? snapshot : null;
    }

    private async Task RunAsync(Func<Task> work)
    {
        if (_disposed || _busy) return;
        _busy = true;
        foreach (var button in _buttons) button.IsEnabled = false;
        var operation = work();
        _operation = operation;
        try { await operation; }
        catch (OperationCanceledException) when (_disposed) { return; }
        catch (Exception exception)
        {
            if (_disposed) return;
            _message = "Opsætningen kunne ikke kontaktes: " + exception.Message;
        }
        finally { _busy = false; }
        if (!_disposed) Render();
    }

    private async Task<CartridgeReply> SendAsync(CartridgeRequest request)
    {
        var reply = await _setup(request, _lifetime.Token);
        if (reply.Setup is { } snapshot)
        {
            // A new revision means the choices changed, so the feature toggles are read again.
            if (_snapshot?.State.Revision != snapshot.State.Revision) _features = null;
            _snapshot = snapshot;
        }
        _message = reply.Message ?? (reply.Success ? null : Explain(reply.Code));
        return reply;
    }

    private async Task AnswerAsync(CartridgeSetupAnswer answer)
    {
        var reply = await SendAsync(SetupRequest.Answer(answer));
        // A refused answer keeps the page so the message is read where the choice was made.
        if (reply.Success) _page = null;
    }

    private static string Explain(string code) => code switch
    {
        "setup_unavailable" => "Opsætningen er ikke tilgængelig i denne session.",
        "invalid_setup_request" => "Opsætningen afviste anmodningen. Åbn opsætningen igen.",
        "unsupported_version" => "Cartridge bruger en anden version af opsætningen.",
        _ => "Opsætningen svarede: " + code
    };

    private void Close()
    {
        _closed = true;
        _close();
    }

    private void Render()
    {
        if (_disposed) return;
        _content.Children.Clear();
        _buttons.Clear();
        _focus = -1;
        _target = null;
        _back = null;
        var setup = _snapshot;
        if (setup is null)
        {
            if (_busy || _message is null) AddText("Læser opsætningen…", _helpFontSize);
            else
            {
                AddText("Opsætningen kunne ikke læses", _fieldFontSize + 6, FontWeight.SemiBold);
                AddRow();
                AddAction("Prøv igen", true, () => SendAsync(SetupRequest.Status()));
                AddAction("Luk", false, () => { Close(); return Task.CompletedTask; });
            }
        }
        else if (_restarting) RenderRestarting();
        else if (_page is { } page) RenderStep(setup, page);
        else if (_folders) RenderFolders(setup);
        else if (setup.State.NextStep is { } next) RenderStep(setup, next);
        else RenderSummary(setup);
        if (_message is { Length: > 0 } message)
        {
            var status = AddText(message, _statusFontSize);
            // Replies are announced without interrupting what the screen reader is reading.
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        }
        Rebuilt?.Invoke();
        // The default button, or else the first, takes the focus, so a controller can start at once.
        if (_buttons.Count > 0) FocusButton(Math.Max(0, _buttons.FindIndex(button => button.IsDefault)));
    }

    private void RenderStep(CartridgeSetupSnapshot setup, string step)
    {
        var state = setup.State;
        var index = Array.IndexOf(CartridgeSetupSteps.All, step);
        AddText($"Trin {index + 1} af {CartridgeSetupSteps.All.Length}", _statusFontSize).Opacity = 0.8;
        AddHeading(CartridgeSetupPresentation.Question(step), CartridgeSetupPresentation.Explanation(step));
        // Back leaves an opened step for the page it came from, and otherwise goes one step back.
        _back = _page is not null
            ? () => { _page = null; return Task.CompletedTask; }
            : index > 0
                ? () => { _page = CartridgeSetupSteps.All[index - 1]; return Task.CompletedTask; }
                : () => { Close(); return Task.CompletedTask; };
        if (CartridgeSetupSteps.IsFolder(step)) RenderFolderStep(setup, state.Folder(step));
        else if (step == CartridgeSetupSteps.Profile) RenderProfileStep(setup);
        else RenderFeatureStep(state);
        AddRow();
        AddAction(index > 0 || _page is not null ? "Tilbage" : "Luk", false, _back);
    }

    private void RenderFolderStep(CartridgeSetupSnapshot setup, CartridgeFolderChoice folder)
    {
        var state = setup.State;
        if (folder.Root is { } root)
            AddText($"Nu: {root} · {CartridgeSetupPresentation.FolderStatus(folder)}", _helpFontSize);
        AddRow();
        var players = folder.Id == CartridgeSetupSteps.Players;
        if (folder.Mode == "pending")
            AddAction("Prøv igen", true, () => SendAsync(SetupRequest.Folder("setup.folder.connect", state.Revision, folder.Id)));
        AddAction("Vælg mappe…", folder.Mode != "pending", async () =>
        {
            var start = folder.Root ?? (players ? setup.SuggestedPlayerRoot : null);
            if (await _pickFolder(CartridgeSetupPresentation.FolderName(folder.Id), start) is { } path)
                await AnswerAsync(new CartridgeSetupAnswer(folder.Id, state.Revision, Root: path));
        });
        if (players && !string.IsNullOrWhiteSpace(setup.SuggestedPlayerRoot) && folder.Root != setup.SuggestedPlayerRoot)
            AddAction("Brug " + setup.SuggestedPlayerRoot, false,
                () => AnswerAsync(new CartridgeSetupAnswer(folder.Id, state.Revision, Root: setup.SuggestedPlayerRoot)));
        // Profiles and saves need their folder; downloaded files and installed games can wait.
        if (!players)
            AddAction("Tilføj senere", false,
                () => AnswerAsync(new CartridgeSetupAnswer(folder.Id, state.Revision, Mode: "later")));
    }

    private void RenderProfileStep(CartridgeSetupSnapshot setup)
    {
        var state = setup.State;
        if (setup.TotalProfiles > 0)
            AddText($"Profiler {setup.ProfileOffset + 1}–{setup.ProfileOffset + setup.Profiles.Count} af {setup.TotalProfiles}", _statusFontSize).Opacity = 0.8;
        var list = AddRow(vertical: true);
        foreach (var profile in setup.Profiles)
        {
            var current = profile.Id == state.Profile.Id && !state.Profile.Create;
            AddAction(current ? "✓ " + profile.Name : profile.Name, current,
                () => AnswerAsync(new CartridgeSetupAnswer(CartridgeSetupSteps.Profile, state.Revision, ProfileId: profile.Id)));
            if (current) AutomationProperties.SetName(_buttons[^1], profile.Name + ", valgt");
        }
        if (list.Children.Count == 0) AddText("Der er ingen bevarede profiler endnu.", _helpFontSize);
        AddRow();
        AddAction("Opret profil…", setup.Profiles.Count == 0, async () =>
        {
            var name = await _askText("Hvad skal profilen hedde?", "");
            if (!string.IsNullOrWhiteSpace(name))
                await AnswerAsync(new CartridgeSetupAnswer(CartridgeSetupSteps.Profile, state.Revision, Name: name.Trim()));
        });
        // The host sends profiles in pages; the offsets move one page at a time.
        if (setup.ProfileOffset > 0)
            AddAction("Forrige profiler", false,
                () => SendAsync(SetupRequest.Profiles(Math.Max(0, setup.ProfileOffset - Math.Max(setup.Profiles.Count, 1)))));
        if (setup.ProfileOffset + setup.Profiles.Count < setup.TotalProfiles)
            AddAction("Flere profiler", false,
                () => SendAsync(SetupRequest.Profiles(setup.ProfileOffset + setup.Profiles.Count)));
    }

    private void RenderFeatureStep(CartridgeSetupState state)
    {
        var features = _features ??= new HashSet<string>(state.Features, StringComparer.Ordinal);
        AddRow(vertical: true);
        foreach (var id in FeatureIds)
        {
            var name = CartridgeSetupPresentation.FeatureName(id);
            var selected = features.Contains(id);
            AddAction((selected ? "✓ " : "") + name, false, () =>
            {
                if (!features.Remove(id)) features.Add(id);
                return Task.CompletedTask;
            });
            AutomationProperties.SetName(_buttons[^1], selected ? name + ", valgt" : name);
        }
        AddRow();
        AddAction(features.Count == 0 ? "Fortsæt med Basis" : "Fortsæt", true,
            () => AnswerAsync(new CartridgeSetupAnswer(CartridgeSetupSteps.Features, state.Revision,
                Features: FeatureIds.Where(features.Contains).ToArray())));
    }

    private void RenderFolders(CartridgeSetupSnapshot setup)
    {
        var state = setup.State;
        _back = () => { Close(); return Task.CompletedTask; };
        foreach (var id in CartridgeSetupSteps.All.Where(CartridgeSetupSteps.IsFolder))
        {
            var folder = state.Folder(id);
            var name = CartridgeSetupPresentation.FolderName(id);
            AddText(name, _fieldFontSize, FontWeight.SemiBold);
            AddText((folder.Root ?? "Ingen mappe valgt") + " · " + CartridgeSetupPresentation.FolderStatus(folder), _helpFontSize).Opacity = 0.85;
            AddRow();
            if (state.Activation != "requested")
            {
                AddAction("Skift…", false, () => { _page = id; return Task.CompletedTask; });
                AutomationProperties.SetName(_buttons[^1], "Skift " + name);
            }
            if (folder.Root is not null)
            {
                AddAction("Åbn", false, () => SendAsync(SetupRequest.Folder("setup.folder.open", state.Revision, id)));
                AutomationProperties.SetName(_buttons[^1], "Åbn " + name);
            }
            if (folder.Mode == "pending")
            {
                AddAction("Tilslut igen", false, () => SendAsync(SetupRequest.Folder("setup.folder.connect", state.Revision, id)));
                AutomationProperties.SetName(_buttons[^1], "Tilslut " + name + " igen");
            }
        }
        AddRow();
        if (state.NextStep is not null)
            AddAction("Fortsæt opsætningen", true, () => { _folders = false; return Task.CompletedTask; });
        AddAction("Luk", state.NextStep is null, _back);
    }

    private void RenderSummary(CartridgeSetupSnapshot setup)
    {
        var state = setup.State;
        var pending = state.Activation != "active";
        AddHeading(CartridgeSetupPresentation.Question("done"),
            pending ? CartridgeSetupPresentation.Explanation("done") : "Cartridge bruger disse valg.");
        foreach (var id in CartridgeSetupSteps.All.Where(CartridgeSetupSteps.IsFolder))
        {
            var folder = state.Folder(id);
            AddText($"{CartridgeSetupPresentation.FolderName(id)}: {folder.Root ?? "ingen mappe"} · {CartridgeSetupPresentation.FolderStatus(folder)}", _helpFontSize);
        }
        AddText("Profil: " + state.Profile.Name, _helpFontSize);
        AddText("Funktioner: " + (state.Features.Length == 0
            ? "kun Basis"
            : string.Join(", ", state.Features.Where(FeatureIds.Contains).Select(CartridgeSetupPresentation.FeatureName))), _helpFontSize);
        _back = () => { Close(); return Task.CompletedTask; };
        AddRow();
        if (pending)
        {
            AddAction(_confirmation is null ? "Genstart og aktiver" : "Luk aktiviteter og genstart", true,
                () => ActivateAsync(state.Revision));
        }
        AddAction("Mine mapper", false, () => { FoldersRequested?.Invoke(); return Task.CompletedTask; });
        // Once the restart is approved the choices stay as they are until it has been carried out.
        if (state.Activation != "requested")
        {
            AddAction("Skift profil", false, () => { _page = CartridgeSetupSteps.Profile; return Task.CompletedTask; });
            AddAction("Skift funktioner", false, () => { _page = CartridgeSetupSteps.Features; return Task.CompletedTask; });
        }
        AddAction("Luk", !pending, _back);
    }

    private void RenderRestarting()
    {
        AddHeading("Cartridge genstarter", CartridgeSetupPresentation.Explanation("done"));
        _back = () => { Close(); return Task.CompletedTask; };
        AddRow();
        AddAction("Luk", true, _back);
    }

    /// <summary>
    /// Activation first prepares the restart; a prepared restart is then confirmed with the id the
    /// host handed back. When running activities must be closed first, the host's confirmation id
    /// is kept and sent with the next try.
    /// </summary>
    private async Task ActivateAsync(long revision)
    {
        var prepared = await SendAsync(SetupRequest.Activate(revision, _confirmation));
        if (!prepared.Success)
        {
            _confirmation = prepared.ConfirmationId;
            return;
        }
        _confirmation = null;
        if (prepared.Code != "setup_restart_ready" || prepared.ConfirmationId is not { } id) return;
        var restart = await SendAsync(SetupRequest.Restart(prepared.Setup?.State.Revision ?? revision, id));
        _restarting = restart.Success;
    }

    private TextBlock AddText(string text, double size, FontWeight weight = FontWeight.Normal)
    {
        // Text always starts a new line of the page; the buttons after it form a new group.
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        _target = null;
        _content.Children.Add(block);
        return block;
    }

    private void AddHeading(string question, string explanation)
    {
        var heading = AddText(question, _fieldFontSize + 6, FontWeight.SemiBold);
        AutomationProperties.SetHeadingLevel(heading, 2);
        AddText(explanation, _helpFontSize).Opacity = 0.85;
    }

    /// <summary>
    /// Starts a new group of buttons; later buttons and texts go into it until the next group.
    /// </summary>
    private Panel AddRow(bool vertical = false)
    {
        Panel row = vertical ? new StackPanel() : new WrapPanel();
        _content.Children.Add(row);
        _target = row;
        return row;
    }

    /// <summary>
    /// The host creates the button (AddSetupButton through the callback); the panel attaches
    /// the work, which runs one at a time and rebuilds the page when it ends.
    /// </summary>
    private void AddAction(string text, bool isDefault, Func<Task> work)
    {
        var count = _buttons.Count;
        _addButton(this, text, isDefault);
        if (_buttons.Count == count) return;
        _buttons[^1].Click += (_, _) => _ = RunAsync(work);
    }

    private int FocusedIndex() => _focus >= 0 && _focus < _buttons.Count ? _focus : -1;

    private void MoveFocus(int step)
    {
        if (_buttons.Count == 0) return;
        var index = FocusedIndex();
        FocusButton(index < 0 ? 0 : Math.Clamp(index + step, 0, _buttons.Count - 1));
    }

    private void FocusButton(int index)
    {
        _focus = index;
        _buttons[index].Focus(NavigationMethod.Directional);
        _buttons[index].BringIntoView();
    }
}
