/*
 * Keeps the customer list in step with the search text, the type filter and the archived flag, and
 * every path ends in LoadAsync. LoadAsync queries the customer service, hides rows that have a
 * pending undo, and sets the count caption and the empty state. Search changes wait for a 250 ms
 * delay whose token source is replaced on each change, while filter and flag changes reload at
 * once. The first load subscribes to the undo service's Changed event, so later undo changes
 * reload the list as well.
 */
using System.Windows;
using App.Core.Domain;
using App.Core.Licensing;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// The customer list: search, a type filter, and the undo toast. Opens the editor to create or
/// change a customer.
/// </summary>
public sealed partial class CustomersViewModel(
    CustomerService service,
    UndoService undo,
    DialogService dialogs,
    IFeatureGate features,
    IServiceProvider services) : ObservableObject
{
    /// <summary>
    /// Token source of the latest delayed reload, replaced on each search change so that only the
    /// last delay can reach LoadAsync.
    /// </summary>
    private CancellationTokenSource? _searchDelay;
    /// <summary>
    /// Set by the first LoadAsync so that the undo handler is added only once across reloads.
    /// </summary>
    private bool _listensToUndo;

    /// <summary>The visible rows.</summary>
    public BulkObservableCollection<CustomerRow> Customers { get; } = [];

    /// <summary>The type filter options.</summary>
    public IReadOnlyList<Option<CustomerType?>> TypeFilters { get; } =
        [new Option<CustomerType?>(null, Strings.Customers_FilterAll),
            .. Options.CustomerTypes.Select(o => new Option<CustomerType?>(o.Value, o.Label))];

    /// <summary>The search text; reloads the list with a short delay.</summary>
    [ObservableProperty]
    private string _search = "";

    /// <summary>The active type filter.</summary>
    [ObservableProperty] private Option<CustomerType?>? _typeFilter;

    /// <summary>Whether archived customers are included.</summary>
    [ObservableProperty] private bool _showLocked;

    /// <summary>The "{count} customers" caption.</summary>
    [ObservableProperty]
    public partial string CountText { get; private set; } = "";

    /// <summary>Whether the list is empty for this filter.</summary>
    [ObservableProperty]
    public partial bool IsEmpty { get; private set; }

    /// <summary>The selected customer row.</summary>
    [ObservableProperty] private CustomerRow? _selected;

    private void ListenToUndo()
    {
        if (_listensToUndo)
        {
            return;
        }

        _listensToUndo = true;
        // A weak subscription, so the undo service does not keep this view model alive through the
        // handler.
        WeakEventManager<UndoService, EventArgs>.AddHandler(undo, nameof(UndoService.Changed), OnUndoChanged);
    }

    /// <summary>
    /// Any change to the pending undos reloads the list, so rows hidden by a pending undo show up
    /// again or stay hidden.
    /// </summary>
    private async void OnUndoChanged(object? sender, EventArgs e) => await LoadAsync();

    /// <summary>
    /// Loads the list with the current search and filter. A missing filter falls back to
    /// <em>All</em>.
    /// </summary>
    public async Task LoadAsync()
    {
        ListenToUndo();
        // The first option is the All entry with a null value, so a null filter means no type
        // restriction.
        TypeFilter ??= TypeFilters[0];
        var items = await service.ListAsync(Search, TypeFilter?.Value, ShowLocked);
        // Items whose id has a pending undo are left out of the rows but still count in the
        // caption below.
        Customers.ReplaceAll(
            items.Where(i => !undo.IsPending(i.Id)).Select(i => new CustomerRow(i)));
        CountText = string.Format(Strings.Customers_Count, items.Count);
        // The empty state needs zero results, no search text and the All filter; zero results for
        // the search "x" does not set it.
        IsEmpty = items.Count == 0 && string.IsNullOrWhiteSpace(Search) && TypeFilter?.Value == null;
    }

    private async Task ReloadDelayedAsync()
    {
        // Typing "a" and then "b" within 250 ms cancels the delay for "a", so only "ab" loads.
        _searchDelay?.Cancel();
        var cancel = _searchDelay = new CancellationTokenSource();
        // Task.Delay throws OperationCanceledException when a newer change cancels it, and this
        // catch ignores that.
        try
        {
            await Task.Delay(250, cancel.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    partial void OnSearchChanged(string value) => ReloadDelayedAsync();

    partial void OnTypeFilterChanged(Option<CustomerType?>? value) => _ = LoadAsync();

    partial void OnShowLockedChanged(bool value) => _ = LoadAsync();

    [RelayCommand]
    private async Task NewAsync()
    {
        if (CustomerEditorWindow.Open(services))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task EditAsync(CustomerRow? row)
    {
        // With no parameter the command acts on the selected row.
        row ??= Selected;
        if (row != null && CustomerEditorWindow.Open(services, row.Item.Id))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task OpenFileAsync(CustomerRow? row)
    {
        row ??= Selected;
        if (row == null)
        {
            await dialogs.ShowInfoAsync(Strings.CustomerFile_Button, Strings.CustomerFile_SelectFirst);
            return;
        }

        // Opening a customer file needs the Costing feature, and a non-null reason is shown
        // instead of the window.
        var blocked = features.BlockedReason(ProductFeature.Costing);
        if (blocked != null)
        {
            await dialogs.ShowInfoAsync(Strings.Costing_ProTitle, blocked);
            return;
        }

        await CustomerFileWindow.OpenAsync(services, row.Item.Id);
        // Reloads after the file window finishes, without checking a result.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (ImportWindow.Open(services, ImportKind.Customers))
        {
            await LoadAsync();
        }
    }
}
