/*
 * Holds a named group of dashboard buttons that can be hidden, with move flags set from outside.
 * IsEmpty is derived from the button collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QualeZo.Desktop.ViewModels;

public sealed partial class DashboardSectionViewModel : ObservableObject
{
    public ObservableCollection<DashboardButtonViewModel> Buttons { get; } = [];

    public DashboardSectionViewModel(string name)
    {
        Name = name;
        // Any add, remove or reset of Buttons re-announces IsEmpty, which has no backing field of
        // its own.
        Buttons.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
    }

    public bool IsEmpty => Buttons.Count == 0;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private bool hidden;

    [ObservableProperty]
    private bool canMoveUp;

    [ObservableProperty]
    private bool canMoveDown;
}
