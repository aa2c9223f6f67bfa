/*
 * Wraps one dashboard button record for editing. The constructor copies its fixed fields, builds
 * the width and icon choice lists, maps the stored icon string onto a choice and decodes an
 * optional base64 PNG into a bitmap. Observable fields back the editor's bindings, while the
 * section options and move flags are set from outside. ToModel turns the current choices back into
 * a layout entry, and a hook on icon changes keeps the derived display properties in step.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QualeZo.Desktop.ViewModels;

public sealed partial class DashboardButtonViewModel : ObservableObject
{
    private readonly string? _iconPng;

    public ObservableCollection<DashboardSectionViewModel> SectionOptions { get; set; } = [];

    public DashboardButtonViewModel(DesktopDashboardButton button)
    {
        Id = button.Id;
        Name = button.Name;
        Detail = button.Detail;
        IsDefault = button.IsDefault;
        HasExecutableIcon  = button.HasExecutableIcon;
        _iconPng = button.IconPng;
        group = button.Group;
        hidden = button.Hidden;
        WidthOptions = new List<DesktopChoice>
        {
            new("small", "Lille"),
            new("half", "Halv bredde"),
            new("full", "Fuld bredde")
        };
        IconOptions = new List<DesktopChoice>
        {
            new("mdi:play", "Afspil"),
            new("mdi:gamepad-variant", "Controller"),
            new("mdi:power", "Tænd"),
            new("mdi:power-off", "Sluk"),
            new("mdi:power-sleep", "Slumre"),
            new("mdi:television", "TV"),
            new("mdi:desktop-classic", "Computer"),
            new("mdi:application", "App"),
            new("custom", "Andet MDI-ikon…")
        };
        // The exe choice is offered only when the button reports an executable icon and PNG data
        // is present. It goes first, so it becomes the fallback at index 0 below.
        if (HasExecutableIcon && _iconPng != null)
        {
            IconOptions.Insert(0, new DesktopChoice("exe", "Appens .exe-ikon"));
        }
        // The stored width must match one of the three ids, otherwise First throws.
        SelectedWidth = WidthOptions.First(option => option.Id == button.Width);
        // A stored icon that is not an MDI name leaves the custom text at mdi:star.
        CustomIcon = button.Icon.StartsWith("mdi:", StringComparison.Ordinal) ? button.Icon : "mdi:star";
        // An exact match wins. An unlisted mdi: value selects the last entry, custom, and keeps
        // its text in CustomIcon. Anything else falls back to index 0, which is exe when it was
        // inserted and mdi:play otherwise.
        SelectedIcon = IconOptions.FirstOrDefault(option => option.Id == button.Icon)
            ?? (button.Icon.StartsWith("mdi:", StringComparison.Ordinal) ? IconOptions[^1] : IconOptions[0]);
        if (_iconPng is not null)
        {
            // Bad base64 or bad image data leaves IconBitmap null, so ShowExecutableIcon stays
            // false. Only these two exception types are caught.
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(_iconPng));
                IconBitmap = new Bitmap(stream);
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException)
            {
                IconBitmap = null;
            }
        }
    }

    public string Id { get; }
    /// <summary>
    /// For example, an Id of steam_machine_application_abc yields abc, and any other Id gives null.
    /// </summary>
    public string? WorkflowId => Id.StartsWith("steam_machine_application_", StringComparison.Ordinal)
        ? Id["steam_machine_application_".Length..]
        : null;
    public string Name { get; }
    public string Detail { get; }
    public bool IsDefault { get; }
    public bool HasExecutableIcon { get; }

    [ObservableProperty]
    private string group;

    [ObservableProperty]
    private bool hidden;

    [ObservableProperty]
    private DesktopChoice selectedWidth;

    [ObservableProperty]
    private DesktopChoice selectedIcon;

    public List<DesktopChoice> WidthOptions { get; }
    public List<DesktopChoice> IconOptions { get; }
    public Bitmap? IconBitmap { get; }

    public bool ShowExecutableIcon => SelectedIcon?.Id == "exe" && IconBitmap is not null;

    public bool ShowCustomIcon => SelectedIcon?.Id == "custom";

    public string IconSymbol => SelectedIcon?.Id switch
    {
        "mdi:power" => "⏻",
        "mdi:power-off" => "⏼",
        "mdi:power-sleep" => "☾",
        "mdi:television" => "▣",
        "mdi:desktop-classic" => "▤",
        "mdi:gamepad-variant" => "✣",
        _ => "▶"
    };

    [ObservableProperty]
    private string customIcon;

    [ObservableProperty]
    private bool startsGroup;

    [ObservableProperty]
    private bool isExpanded;

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    [ObservableProperty]
    private DashboardSectionViewModel selectedSection;

    [ObservableProperty]
    private bool canMoveUp;

    [ObservableProperty]
    private bool canMoveDown;

    /// <summary>
    /// The three derived properties read SelectedIcon but raise no change of their own, so they are
    /// announced here.
    /// </summary>
    partial void OnSelectedIconChanged(DesktopChoice value)
    {
        OnPropertyChanged(nameof(ShowExecutableIcon));
        OnPropertyChanged(nameof(ShowCustomIcon));
        OnPropertyChanged(nameof(IconSymbol));
    }

    /// <summary>
    /// A custom choice stores the trimmed CustomIcon text instead of the word custom.
    /// </summary>
    public DesktopDashboardLayoutEntry ToModel(string sectionName)
        => new(
            Id,
            sectionName.Trim(),
            SelectedWidth.Id,
            SelectedIcon.Id == "custom" ? CustomIcon.Trim() : SelectedIcon.Id,
            Hidden);
}
