namespace App.Core.Domain;

/// <summary>
/// One line of a document. It carries its own texts, quantity, unit and price
/// instead of referencing a price list entry.
/// </summary>
public sealed class DocumentLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DocumentId { get; set; }
    public int Position { get; set; }

    public LineKind Kind { get; set; }
    public LineItemType ItemType { get; set; }

    public string ShortText { get; set; } = "";

    /// <summary>Further description of the line.</summary>
    public string? LongText { get; set; }

    /// <summary>
    /// Defaults to one unit, so a new line priced right away has a non-zero amount.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    public string UnitName { get; set; } = "";

    /// <summary>UN/ECE code of the unit.</summary>
    public string UnitCode { get; set; } = "";

    /// <summary>Net unit price.</summary>
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Line discount in percent, applied before any document-wide discount.
    /// </summary>
    public decimal DiscountPercent { get; set; }
    public decimal VatRate { get; set; } = 19m;

    /// <summary>Labor share in EUR net.</summary>
    public decimal? LaborAmountNet { get; set; }

    /// <summary>Purchase price per unit in EUR net.</summary>
    public decimal? PurchasePrice { get; set; }

    /// <summary>The line this one was carried over from.</summary>
    public Guid? SourceLineId { get; set; }

    /// <summary>The price list entry this line was taken from.</summary>
    public Guid? CatalogItemId { get; set; }

    /// <summary>Persisted net amount of the line.</summary>
    public decimal LineNet { get; set; }

    /// <summary>
    /// Only normal lines count toward totals; all other kinds are left out.
    /// </summary>
    public bool IsBillable => Kind is LineKind.Normal;

    /// <summary>
    /// A lump sum: the unit code is LS.
    /// </summary>
    public bool IsLumpSum => string.Equals(UnitCode, "LS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shallow copy that keeps Id, DocumentId and SourceLineId; a copy placed on another document
    /// needs new values for these.
    /// </summary>
    public DocumentLine Copy() => (DocumentLine)MemberwiseClone();
}
