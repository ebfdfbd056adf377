/*
 * Edits a single catalog item in a form that closes itself through CloseRequested, passing true
 * after a save or delete and false on cancel. LoadAsync must run first: it fills the unit and
 * category lists, then loads the item or builds a new numbered one. The three prices are held
 * outside Item so that changing the purchase price or markup can recompute the sales price.
 * SaveAsync copies them back before saving.
 */
using System.Collections.ObjectModel;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>Edits a catalog item (article, service or note).</summary>
public sealed partial class CatalogItemEditorViewModel(
    CatalogService catalog,
    UnitService units,
    UndoService undo) : EditorViewModel
{
    private readonly CatalogService _catalog = catalog;
    private readonly UnitService _units = units;
    private readonly UndoService _undo = undo;

    /// <summary>
    /// Set while LoadAsync copies in the stored prices, so the change handlers don't replace the
    /// stored sales price with a recomputed one.
    /// </summary>
    private bool _updatingPrice;

    [ObservableProperty] public partial CatalogItem Item { get; private set; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))] public partial bool IsNew { get; private set; }

    [ObservableProperty] private decimal? purchasePrice;
    [ObservableProperty] private decimal? markupPercent;
    [ObservableProperty] private decimal salesPrice;

    public ObservableCollection<Unit> Units { get; } = [];
    public ObservableCollection<string> Categories { get; } = [];
    public IReadOnlyList<Option<decimal>> VatOptions => Options.VatRates;
    public IReadOnlyList<Option<LineItemType>> TypeOptions => Options.LineItemTypes;

    public string Title => IsNew ? Strings.Catalog_NewTitle : Strings.Catalog_EditTitle;

    public event EventHandler<bool>? CloseRequested;

    /// <summary>Loads the given item, or starts a new one.</summary>
    public async Task LoadAsync(Guid? id)
    {
        Units.Clear();
        foreach (var unit in await _units.ListAsync())
            Units.Add(unit);

        // Gather the existing categories.
        var existing = await _catalog.ListAsync(includeInactive: true);
        Categories.Clear();
        // OfType drops null categories before duplicates are removed and the rest sorted. Inactive
        // items are included, so their categories stay selectable.
        foreach (var category in existing
            .Select(i => i.Category)
            .OfType<string>()
            .Distinct()
            .Order())
        {
            Categories.Add(category);
        }

        IsNew = id is null;
        // An id that GetAsync can't find yields an empty item, while IsNew stays false.
        var entity = id is null
            ? new CatalogItem
            {
                Number = await _catalog.SuggestNumberAsync(),
                UnitId = Units.FirstOrDefault(u => u.Name == "Std")?.Id // Sensible default.
            }
            : await _catalog.GetAsync(id.Value) ?? new CatalogItem();

        _updatingPrice = true;
        PurchasePrice = entity.PurchasePrice;
        MarkupPercent = entity.MarkupPercent;
        SalesPrice = entity.SalesPrice;
        _updatingPrice = false;

        Item = entity;
        // Taken after Item is set, so the freshly loaded values count as the unchanged state.
        RememberSavedState();
    }

    /// <summary>
    /// The prices are included because edits to them live outside Item until SaveAsync runs.
    /// </summary>
    protected override string CurrentState() => StateOf(new { Item, PurchasePrice, MarkupPercent, SalesPrice });

    partial void OnPurchasePriceChanged(decimal? value) => RecalculateSalesPrice();
    partial void OnMarkupPercentChanged(decimal? value) => RecalculateSalesPrice();

    private void RecalculateSalesPrice()
    {
        // Both values are needed. If either is empty, SalesPrice keeps its last value and can be
        // typed directly.
        if (_updatingPrice || PurchasePrice is not { } purchase || MarkupPercent is not { } markup)
            return;

        // For example, purchase 10 with markup 25 gives 10 × 1.25 = 12.50. A result of 1.005
        // rounds away from zero to 1.01.
        SalesPrice = decimal.Round(purchase * (1m + markup / 100m), 2, MidpointRounding.AwayFromZero);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        BindingFlush.AllWindows();
        Item.PurchasePrice = PurchasePrice;
        Item.MarkupPercent = MarkupPercent;
        Item.SalesPrice = SalesPrice;
        Item.Unit = null; // Avoid nav mix-ups with the unit picker.

        // The editor closes only when RunAsync reports success; otherwise it stays open with the
        // edits intact.
        if (await RunAsync(() => _catalog.SaveAsync(Item)))
            CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // The id is copied into a local so the delete delegate doesn't read Item again when it
        // runs.
        var id = Item.Id;
        await _undo.DeleteAsync(id, string.Format(Strings.Undo_CatalogDeleted, Item.ShortText),
            () => _catalog.DeleteAsync(id));
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
