namespace App.Export.Import;

/// Which product column a file column is read into.
public enum CatalogImportField
{
    /// <summary>
    /// Ignore is the zero value, so a default mapping skips the column.
    /// </summary>
    Ignore, Number, ShortText, LongText, Unit, SalesPrice, PurchasePrice, VatRate, ItemType, Category,
}
