/*
 * Edits one step of a desktop workflow: the user picks a kind (device or app), then a target, an
 * action and, where they apply, an input and a display, and ToModel turns those picks back into a
 * DesktopWorkflowStep. The choices cascade: a new Kind rebuilds the targets, a new target rebuilds
 * the actions and inputs, and a new action rebuilds the inputs. Each list falls back to its first
 * entry when the earlier pick is not offered. The Show*, Title and Detail values are computed from
 * the picks, so NotifyShape raises their change events after each rebuild.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace QualeZo.Desktop.ViewModels;

public sealed partial class WorkflowStepViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the application, device and display lists offered as options.
    /// </summary>
    private readonly DesktopCatalog _catalog;

    [ObservableProperty]
    private DesktopTargetKind kind;

    [ObservableProperty]
    public partial DesktopTargetChoice? SelectedTarget { get; set; }

    [ObservableProperty]
    public partial DesktopChoice? SelectedAction { get; set; }

    [ObservableProperty]
    public partial DesktopChoice? SelectedInput { get; set; }

    [ObservableProperty]
    public partial DesktopChoice? SelectedDisplay { get; set; }

    [ObservableProperty]
    private bool isExpanded = true;

    [ObservableProperty]
    public partial bool CanMoveUp { get; set; }

    [ObservableProperty]
    public partial bool CanMoveDown { get; set; }

    [ObservableProperty]
    private string? customExecutablePath;

    public IReadOnlyList<DesktopChoice> Kinds { get; } =
    [
        new("device", "Enhed"),
        new("application", "App")
    ];

    /// <summary>
    /// Assigns the backing fields of Kind and CustomExecutablePath directly, so no change hook runs
    /// for them; RebuildTargets is called explicitly to restore the stored target, action and
    /// input.
    /// </summary>
    public WorkflowStepViewModel(DesktopCatalog catalog, DesktopWorkflowStep step)
    {
        _catalog = catalog;
        StepId = step.StepId;
        kind = step.Kind;
        TargetOptions = [];
        ActionOptions = [];
        InputOptions = [];
        DisplayOptions = new ObservableCollection<DesktopChoice>(catalog.Displays);
        RebuildTargets(step);
        // Re-applies the stored action and input, falling back to the first option when the stored
        // id is not offered for the matched target.
        SelectedAction = ActionOptions.FirstOrDefault(item => item.Id == step.Action)
                         ?? ActionOptions.FirstOrDefault();
        RebuildInputs(step.Input);
        SelectedDisplay = DisplayOptions.FirstOrDefault(item => item.Id == step.DisplayId)
                          ?? DisplayOptions.FirstOrDefault();
        // ToModel reads this only while the "__custom__" target is selected.
        customExecutablePath = step.ExecutablePath;
    }

    public string StepId { get; }
    public ObservableCollection<DesktopTargetChoice> TargetOptions { get; }
    public ObservableCollection<DesktopChoice> ActionOptions { get; }
    public ObservableCollection<DesktopChoice> InputOptions { get; }
    public ObservableCollection<DesktopChoice> DisplayOptions { get; }
    public string KindLabel => IsApplication ? "App" : "Enhed";
    public bool IsApplication => Kind is DesktopTargetKind.Application or DesktopTargetKind.VideoApp or
        DesktopTargetKind.CameraApp or DesktopTargetKind.Cartridge or DesktopTargetKind.Kit;
    public bool IsDevice => !IsApplication;
    /// <summary>
    /// RebuildInputs fills InputOptions under the same target and action test, so a media player
    /// with no listed inputs shows no picker.
    /// </summary>
    public bool ShowInput => SelectedTarget?.Kind == DesktopTargetKind.MediaPlayer &&
                             SelectedAction?.Id == "power_on" &&
                             InputOptions.Count > 0;
    public bool ShowDisplay => IsApplication && SelectedTarget?.Kind != DesktopTargetKind.Kit &&
                               SelectedAction?.Id == "open";
    public bool ShowCustomPath => IsApplication && SelectedTarget?.Id == "__custom__";
    public string Title => SelectedTarget?.Name ?? (IsApplication ? "Vælg app" : "Vælg enhed");
    public string Detail
    {
        get
        {
            // ShowInput needs power_on and ShowDisplay needs open, so at most one suffix applies.
            var action = SelectedAction?.Name ?? "Vælg handling";
            if (ShowInput && SelectedInput is not null) return $"{action} · {SelectedInput.DisplayName}";
            if (ShowDisplay && SelectedDisplay is not null) return $"{action} på {SelectedDisplay.Name}";
            return action;
        }
    }

    [RelayCommand]
    private void ToggleExpanded()
    {
        IsExpanded = !IsExpanded;
    }

    private void RebuildTargets(DesktopWorkflowStep? existing)
    {
        TargetOptions.Clear();
        // Keeps only app kinds, or only computers and media players, so catalog entries of other
        // kinds are never offered.
        foreach (var choice in (IsApplication ? _catalog.Applications : _catalog.Devices)
                     .Where(choice => IsApplication
                         ? choice.Kind is DesktopTargetKind.Application or DesktopTargetKind.VideoApp or
                             DesktopTargetKind.CameraApp or DesktopTargetKind.Cartridge or DesktopTargetKind.Kit
                         : choice.Kind is DesktopTargetKind.Computer or DesktopTargetKind.MediaPlayer))
            TargetOptions.Add(choice);
        // Apps always get a "__custom__" entry for a hand-typed .exe path, unless the catalog list
        // already holds one.
        if (IsApplication && TargetOptions.All(item => item.Id != "__custom__"))
            TargetOptions.Add(new DesktopTargetChoice(
                "__custom__", "Anden .exe…", DesktopTargetKind.Application));

        // Setting SelectedTarget fires OnSelectedTargetChanged, which resets action and input to
        // their first options; the two calls below run afterwards and put back the stored ones.
        // They are also needed when the target does not change, since the hook then does not fire.
        SelectedTarget = existing is null
            ? TargetOptions.FirstOrDefault()
            : MatchExisting(existing) ?? TargetOptions.FirstOrDefault();
        RebuildActions(existing?.Action);
        RebuildInputs(existing?.Input);
    }

    /// <summary>
    /// Video and camera apps match by kind alone, so the first option of that kind wins; devices,
    /// cartridges and kits match by TargetId; plain applications match by executable path, ignoring
    /// case.
    /// </summary>
    private DesktopTargetChoice? MatchExisting(DesktopWorkflowStep step)
    {
        if (step.Kind is DesktopTargetKind.VideoApp or DesktopTargetKind.CameraApp)
            return TargetOptions.FirstOrDefault(item => item.Kind == step.Kind);
        if (step.Kind != DesktopTargetKind.Application)
            return TargetOptions.FirstOrDefault(item => item.Id == step.TargetId);
        // A stored path that matches no catalog entry maps to "__custom__", and the constructor
        // copies that path into CustomExecutablePath.
        return TargetOptions.FirstOrDefault(item => item.ExecutablePath?.Equals(
                step.ExecutablePath, StringComparison.OrdinalIgnoreCase) == true)
               ?? TargetOptions.FirstOrDefault(item => item.Id == "__custom__");
    }

    /// <summary>
    /// Apps get open/close, computers power_on/sleep, and every other device, or no target at all,
    /// power_on/power_off.
    /// </summary>
    private void RebuildActions(string? selected)
    {
        ActionOptions.Clear();
        if (IsApplication)
        {
            ActionOptions.Add(new DesktopChoice("open", "Åbn"));
            ActionOptions.Add(new DesktopChoice("close", "Luk"));
        }
        else if (SelectedTarget?.Kind == DesktopTargetKind.Computer)
        {
            ActionOptions.Add(new DesktopChoice("power_on", "Tænd"));
            ActionOptions.Add(new DesktopChoice("sleep", "Slumre"));
        }
        else
        {
            ActionOptions.Add(new DesktopChoice("power_on", "Tænd"));
            ActionOptions.Add(new DesktopChoice("power_off", "Sluk"));
        }

        // This fires OnSelectedActionChanged, which rebuilds the inputs while keeping the current
        // input id.
        SelectedAction = ActionOptions.FirstOrDefault(item => item.Id == selected) ?? ActionOptions.FirstOrDefault();
    }

    private void RebuildInputs(string? selected)
    {
        InputOptions.Clear();
        // Without inputs on the target or without power_on, InputOptions stays empty and
        // SelectedInput becomes null.
        if (SelectedTarget?.Inputs is { Count: > 0 } inputs && SelectedAction?.Id == "power_on")
        {
            // The empty id means keep the current input; ToModel writes null for it, and a fresh
            // pick selects it first.
            InputOptions.Add(new DesktopChoice(string.Empty, "Behold nuværende input"));
            foreach (var input in inputs) InputOptions.Add(InputChoice(input));
        }

        SelectedInput = InputOptions.FirstOrDefault(item => item.Id == selected) ?? InputOptions.FirstOrDefault();
        NotifyShape();
    }

    /// <summary>
    /// The id is always the raw value. Non-HDMI names get "TV-app" as third argument; HDMI names
    /// are split at the first ':' or '·'. Example: "HDMI 2 · Konsol" gives name "HDMI 2" and third
    /// part "Konsol".
    /// </summary>
    private static DesktopChoice InputChoice(string value)
    {
        if (!value.StartsWith("HDMI", StringComparison.OrdinalIgnoreCase)) return new DesktopChoice(value, value, "TV-app");
        var separator = value.IndexOfAny([':', '·']);
        return separator <= 0
            ? new DesktopChoice(value, value)
            : new DesktopChoice(value, value[..separator].Trim(), value[(separator + 1)..].Trim());
    }

    /// <summary>
    /// Throws InvalidOperationException with a user-facing message when target or action is
    /// missing, an Application has no path, or a shown display picker is empty.
    /// </summary>
    public DesktopWorkflowStep ToModel()
    {
        if (SelectedTarget is not { } target)
            throw new InvalidOperationException("Vælg en enhed eller app.");
        if (SelectedAction is not { } action)
            throw new InvalidOperationException("Vælg en handling.");

        // Only the Application kind requires a non-blank path; other app kinds may have none.
        var executablePath = target.Id == "__custom__" ? CustomExecutablePath : target.ExecutablePath;
        if (target.Kind == DesktopTargetKind.Application && string.IsNullOrWhiteSpace(executablePath))
            throw new InvalidOperationException("Skriv stien til den valgte .exe-fil.");
        if (ShowDisplay && SelectedDisplay is null)
            throw new InvalidOperationException("Vælg hvilken skærm appen skal åbne på.");

        // Application targets store the step's own id as TargetId, since MatchExisting finds them
        // by path; input and display are written only while their pickers are shown.
        return new DesktopWorkflowStep(
            StepId,
            target.Kind,
            target.Kind == DesktopTargetKind.Application ? StepId : target.Id,
            action.Id,
            ShowInput && !string.IsNullOrEmpty(SelectedInput?.Id) ? SelectedInput.Id : null,
            executablePath,
            ShowDisplay ? SelectedDisplay?.Id : null,
            target.ApplicationUserModelId
        );
    }

    /// <summary>
    /// The computed properties have no backing fields, so their change events must be raised by
    /// hand.
    /// </summary>
    private void NotifyShape()
    {
        OnPropertyChanged(nameof(KindLabel));
        OnPropertyChanged(nameof(IsApplication));
        OnPropertyChanged(nameof(IsDevice));
        OnPropertyChanged(nameof(ShowInput));
        OnPropertyChanged(nameof(ShowDisplay));
        OnPropertyChanged(nameof(ShowCustomPath));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Detail));
    }

    /// <summary>
    /// The new kind drops the old target, action and input and selects the first entries of the
    /// rebuilt lists.
    /// </summary>
    partial void OnKindChanged(DesktopTargetKind value)
    {
        RebuildTargets(null);
        NotifyShape();
    }

    partial void OnSelectedTargetChanged(DesktopTargetChoice? value)
    {
        RebuildActions(null);
        RebuildInputs(null);
        NotifyShape();
    }

    partial void OnSelectedActionChanged(DesktopChoice? value)
    {
        // Leaving power_on empties the inputs, so returning to it selects the keep-current entry
        // again.
        RebuildInputs(SelectedInput?.Id);
        NotifyShape();
    }

    partial void OnSelectedInputChanged(DesktopChoice? value)
    {
        // Input and display picks change only the Detail text.
        OnPropertyChanged(nameof(Detail));
    }

    partial void OnSelectedDisplayChanged(DesktopChoice? value)
    {
        OnPropertyChanged(nameof(Detail));
    }
}
