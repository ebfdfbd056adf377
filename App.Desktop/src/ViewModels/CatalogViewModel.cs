/*
 * Backs the parts-catalog screen by loading article rows from the catalog service, filtered by the
 * search text and the inactive flag, and leaving out rows whose deletion is still pending in the
 * undo service. A search change reloads only after a 250 ms pause, while the inactive toggle
 * reloads at once. The new, edit and import commands open windows and reload only when those
 * report success, and export writes the whole catalog to an Excel file. The first load subscribes
 * to undo changes, so later undo activity reloads the list too.
 */
using System.IO;
using System.Windows;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using App.Export.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>The "Artikelstamm" (parts catalog) screen.</summary>
public sealed partial class CatalogViewModel : ObservableObject
{
    private readonly CatalogService _catalog;
    private readonly DialogService _dialogs;
    private readonly UndoService _undo;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Holds the token source of the latest pending search delay, so the next keystroke can cancel
    /// it.
    /// </summary>
    private CancellationTokenSource? _searchDelay;

    public CatalogViewModel(
        CatalogService service, DialogService dialogs, UndoService undo, IServiceProvider services)
    {
        _catalog = service;
        _dialogs = dialogs;
        _undo = undo;
        _services = services;
        Items = new BulkObservableCollection<CatalogRow>();
    }

    /// <summary>All articles as rows — a bulk collection, so a filtered result is one pass, not one event per article.</summary>
    public BulkObservableCollection<CatalogRow> Items { get; }

    [ObservableProperty] public partial string Search { get; set; } = "";
    [ObservableProperty] public partial bool ShowInactive { get; set; }
    [ObservableProperty] public partial CatalogRow? Selected { get; set; }

    [ObservableProperty] public partial string CountText { get; private set; } = "";
    [ObservableProperty] public partial bool IsEmpty { get; private set; }
    [ObservableProperty] public partial string? Message { get; private set; }

    public async Task LoadAsync()
    {
        ListenToUndo();

        // Rows still pending in the undo service are left out.
        var rows = await _catalog.ListAsync(Search, ShowInactive);
        Items.ReplaceAll(rows.Where(i => !_undo.IsPending(i.Id)).Select(i => new CatalogRow(i)));
        // The count uses every row the service returned, so with 10 rows and 2 pending it reads 10
        // while 8 are shown.
        CountText = string.Format(Strings.Catalog_Count, rows.Count);
        // An empty result of a search does not count as an empty catalog, only an empty unfiltered
        // list does.
        IsEmpty = rows.Count == 0 && string.IsNullOrWhiteSpace(Search);
    }

    partial void OnSearchChanged(string value) => ReloadDelayedAsync();
    partial void OnShowInactiveChanged(bool value) => LoadAsync();

    /// <summary>Debounces the search so a reload only runs once typing pauses.</summary>
    private async Task ReloadDelayedAsync()
    {
        _searchDelay?.Cancel();
        // Typing "ab" quickly cancels the delay started by "a", so only one load runs, 250 ms
        // after "b".
        var cancellation = _searchDelay = new CancellationTokenSource();
        try
        {
            await Task.Delay(250, cancellation.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke superseded this one.
        }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        if (CatalogItemEditorWindow.Open(_services))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task EditAsync(CatalogRow? row)
    {
        // Without a parameter the command acts on the current selection.
        row ??= Selected;
        if (row is not null && CatalogItemEditorWindow.Open(_services, row.Item.Id))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (ImportWindow.Open(_services, ImportKind.Catalog))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        var path = _dialogs.SaveFile(DialogService.ExcelSaveFilter, Strings.Catalog_ExportFileName);
        if (path is null) return;

        try
        {
            // A null search with inactive included exports every article, whatever the screen
            // filter is.
            var catalog = await _catalog.ListAsync(null, true);
            // Writing the file runs off the UI thread.
            await Task.Run(() => CatalogExporter.Export(catalog, path));
            Message = string.Format(Strings.Catalog_Exported, catalog.Count, path);
        }
        catch (IOException exception)
        {
            // Only IO failures are logged and shown to the user.
            Log.Warning(exception, "Catalog export failed");
            await _dialogs.ShowErrorAsync(Strings.Catalog_ExportFailed);
        }
    }

    // ---- Undo --------------------------------------------------------------

    private bool _listensToUndo;

    private void ListenToUndo()
    {
        // LoadAsync runs on every reload, so this guard keeps the handler from being added more
        // than once.
        if (_listensToUndo) return;
        _listensToUndo = true;
        // The weak subscription does not keep this view model alive through the undo service.
        WeakEventManager<UndoService, EventArgs>.AddHandler(_undo, nameof(UndoService.Changed), OnUndoChanged);
    }

    private async void OnUndoChanged(object? sender, EventArgs e) => await LoadAsync();
}
