namespace App.Core.Domain;

/// <summary>
/// An article in the price list. Documents copy item number, texts, quantity,
/// unit and price into their own lines at creation.
/// </summary>
public sealed class CatalogItem : Entity
{
    /// <summary>Article number.</summary>
    public string Number { get; set; } = "";

    public string ShortText { get; set; } = "";
    public string? LongText { get; set; }

    public Guid? UnitId { get; set; }
    /// <summary>
    /// UnitId is the reference; Unit is only the loaded object and may be null even when UnitId is
    /// set.
    /// </summary>
    public Unit? Unit { get; set; }

    /// <summary>
    /// Optional cost price; SalesPrice is what a document line takes over.
    /// </summary>
    public decimal? PurchasePrice { get; set; }
    public decimal SalesPrice { get; set; }
    /// <summary>
    /// Stored in percent; nothing here recomputes SalesPrice from it.
    /// </summary>
    public decimal? MarkupPercent { get; set; }

    /// <summary>Default VAT rate in percent (19, 7, 0).</summary>
    public decimal VatRate { get; set; } = 19m;

    public LineItemType ItemType { get; set; }
    public string? Category { get; set; }
    public bool IsActive { get; set; } = true;
}
