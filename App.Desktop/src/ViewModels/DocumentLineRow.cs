/*
 * Holds one document line as an editable, observable row for the line editor. From and FromCatalog
 * build a row, and ToLine turns it back into a DocumentLine. The computed values LineNet,
 * MarginText and MarkupPercent are not stored: each read calls ToLine and passes the result to
 * DocumentCalculator or Costing. Attributes on the fields notify the dependent properties, and
 * every notification also raises Changed. A change of UnitName is resolved through UnitLookup to
 * update UnitCode.
 */
using System.ComponentModel;

using App.Core.Calculation;
using App.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>
/// Ansicht einer Belegzeile als änderbares Formularobjekt — beim Öffnen aus dem Modell
/// erzeugt (<see cref="From"/>), beim Speichern per <see cref="ToLine"/> zurückübertragen.
/// </summary>
public sealed partial class DocumentLineRow : ObservableObject
{
    /// <summary>
    /// ToLine and From keep the same Id, so a saved line matches its row; only Duplicate gives a
    /// new one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid? CatalogItemId { get; set; }
    public Guid? SourceLineId { get; set; }
    [ObservableProperty] private int position;
    /// <summary>
    /// Kind decides HasAmount, so a new kind can zero LineNet and clear the amount texts.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineNet), nameof(HasAmount), nameof(LineNetText))]
    private LineKind kind;
    [ObservableProperty] private LineItemType itemType;
    [ObservableProperty] private string shortText = "";
    [ObservableProperty] private string? longText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineNet), nameof(LineNetText), nameof(MarginText))]
    private decimal quantity = 1m;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLumpSum))]
    private string unitName = "";
    /// <summary>
    /// Setting UnitCode sends no notification itself, so OnUnitNameChanged and SetUnit raise
    /// IsLumpSum by hand afterwards.
    /// </summary>
    public string UnitCode { get; set; } = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineNet), nameof(LineNetText), nameof(MarkupPercent), nameof(MarginText))]
    private decimal unitPrice;

    /// <summary>Selbstkosten der Zeile — netto je Einheit, als Eingabefeld im Editor.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MarkupPercent), nameof(MarginText))]
    private decimal? purchasePrice;

    /// <summary>Aufschlag aus Selbstkosten und Preis; gesetzt rechnet er den Preis neu
    /// (nicht bei Pauschalen).</summary>
    public decimal? MarkupPercent
    {
        // Without a purchase price there is no markup, and the getter returns null.
        get => PurchasePrice is { } ep ? Costing.MarkupOf(ep, UnitPrice) : null;
        set
        {
            // Null input, a missing purchase price or a lump sum leaves the price unchanged;
            // otherwise the new UnitPrice notifies MarkupPercent, which is then read from the new
            // price.
            if (value is { } m && PurchasePrice is { } ep && !IsLumpSum)
                UnitPrice = Costing.PriceFromMarkup(ep, m);
        }
    }

    /// <summary>Was von der Zeile in den eigenen Taschen bleibt — netto.</summary>
    public string MarginText => !HasAmount || PurchasePrice is null
        ? ""
        : (LineNet - Costing.LineCost(ToLine())).ToString("#,##0.00 €");

    /// <summary>
    /// Fires once per notification, so one Quantity edit raises Changed for Quantity, LineNet,
    /// LineNetText and MarginText.
    /// </summary>
    public event EventHandler? Changed;
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base call runs first, so PropertyChanged subscribers see the new value before
        // Changed handlers run.
        base.OnPropertyChanged(e);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineNet), nameof(LineNetText), nameof(MarginText))]
    private decimal discountPercent;

    /// <summary>
    /// New rows start at 19; From and FromCatalog overwrite it with the line's or item's rate.
    /// </summary>
    [ObservableProperty] private decimal vatRate = 19m;

    /// <summary>
    /// Only a lump-sum row keeps this value when ToLine builds the line.
    /// </summary>
    [ObservableProperty] private decimal? laborAmountNet;

    public bool HasAmount => Kind is LineKind.Normal or LineKind.Optional or LineKind.Alternative;

    /// <summary>Pauschale — erkennbar am Einheitencode „LS".</summary>
    public bool IsLumpSum => string.Equals(UnitCode, "LS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unbekannter Name löst nichts aus — beim Tippen wäre jeder halbfertige Name schon falsch.
    /// </summary>
    partial void OnUnitNameChanged(string value)
    {
        // If UnitLookup is missing or returns null, UnitCode keeps its previous value.
        if (UnitLookup?.Invoke(value) is { } unit)
        {
            UnitCode = unit.Code;
            OnPropertyChanged(nameof(IsLumpSum));
        }
    }

    /// <summary>Von außen gesetzt — löst einen Einheitennamen zur Einheit auf.</summary>
    public Func<string, Unit?>? UnitLookup { get; set; }

    public decimal LineNet => HasAmount ? DocumentCalculator.LineNet(ToLine()) : 0m;
    /// <summary>
    /// Kinds other than Normal show their amount in literal parentheses: 1234.5 becomes "(1,234.50
    /// €)" with current-culture separators.
    /// </summary>
    public string LineNetText => HasAmount
        ? LineNet.ToString(Kind == LineKind.Normal ? "#,##0.00 €" : "(#,##0.00 €)")
        : "";

    /// <summary>Übernimmt Code und Namen der Einheit.</summary>
    public void SetUnit(Unit? unit)
    {
        // A null unit clears both code and name. Setting the name also runs OnUnitNameChanged.
        UnitCode = unit?.Code ?? "";
        UnitName = unit?.Name ?? "";
        OnPropertyChanged(nameof(IsLumpSum));
    }

    /// <summary>
    /// The initializer sets UnitName before UnitLookup can be assigned, so the stored UnitCode is
    /// taken as it is.
    /// </summary>
    public static DocumentLineRow From(DocumentLine l) => new()
    {
        Id = l.Id, CatalogItemId = l.CatalogItemId, Position = l.Position, Kind = l.Kind,
        ItemType = l.ItemType, ShortText = l.ShortText, LongText = l.LongText, Quantity = l.Quantity,
        UnitName = l.UnitName, UnitCode = l.UnitCode, UnitPrice = l.UnitPrice, DiscountPercent = l.DiscountPercent,
        VatRate = l.VatRate, LaborAmountNet = l.LaborAmountNet, PurchasePrice = l.PurchasePrice,
        SourceLineId = l.SourceLineId,
    };

    /// <summary>Neue Zeile aus einem Katalogartikel — Langtext, Satz und Selbstkosten
    /// kommen dazu.</summary>
    public static DocumentLineRow FromCatalog(CatalogItem item) => new()
    {
        CatalogItemId = item.Id, ItemType = item.ItemType,
        ShortText = item.ShortText, LongText = item.LongText,
        Quantity = 1m, UnitName = item.Unit?.Name ?? "", UnitCode = item.Unit?.Code ?? "",
        UnitPrice = item.SalesPrice, VatRate = item.VatRate, PurchasePrice = item.PurchasePrice,
    };

    /// <summary>
    /// Null texts become "", a blank LongText becomes null, and LaborAmountNet is dropped unless
    /// the row is a lump sum.
    /// </summary>
    public DocumentLine ToLine(Guid documentId = default) => new()
    {
        Id = Id, DocumentId = documentId, CatalogItemId = CatalogItemId, Position = Position,
        Kind = Kind, ItemType = ItemType, ShortText = ShortText ?? "", LongText = string.IsNullOrWhiteSpace(LongText) ? null : LongText,
        Quantity = Quantity, UnitName = UnitName ?? "", UnitCode = UnitCode ?? "", UnitPrice = UnitPrice,
        DiscountPercent = DiscountPercent, VatRate = VatRate,
        LaborAmountNet = IsLumpSum ? LaborAmountNet : null,
        PurchasePrice = PurchasePrice, SourceLineId = SourceLineId,
    };

    public override string ToString() => $"{Position}. {ShortText}";

    /// <summary>
    /// The copy goes through ToLine, so it loses LaborAmountNet on rows that are not lump sums. It
    /// also loses UnitLookup and Changed handlers, and it gets a fresh Id.
    /// </summary>
    public DocumentLineRow Duplicate()
    {
        var line = ToLine();
        line.Id = Guid.NewGuid();
        return From(line);
    }
}
