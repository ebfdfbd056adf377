/*
 * Lists the units from UnitService and lets the user add one by name and code or delete one,
 * reloading the whole list after each successful change.
 */
using System.Collections.ObjectModel;
using System.Windows;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

public sealed partial class UnitsViewModel(UnitService service) : EditorViewModel
{
    public ObservableCollection<Unit> Units { get; } = [];

    [ObservableProperty] public partial string NewName { get; set; } = "";
    [ObservableProperty] public partial string NewCode { get; set; } = "";

    public async Task LoadAsync()
    {
        Units.Clear();
        foreach (var unit in await service.ListAsync())
        {
            Units.Add(unit);
        }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        // Only the name is required; a blank code is passed on as it is.
        if (string.IsNullOrWhiteSpace(NewName))
        {
            ShowErrors([Strings.Units_NameRequired]);
            return;
        }
        if (await RunAsync(() => service.AddAsync(NewName, NewCode), Strings.Common_Saved))
        {
            // The inputs are cleared only after a successful add, so the typed values stay for
            // correction when it fails.
            NewName = "";
            NewCode = "";
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(Unit? unit)
    {
        // A null unit or a failed delete leaves the list as it is.
        if (unit is null || !await RunAsync(() => service.DeleteAsync(unit.Id), null))
        {
            return;
        }
        await LoadAsync();
    }
}
