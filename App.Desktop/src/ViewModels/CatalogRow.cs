/*
 * Wraps a catalog item and turns its price, VAT rate, unit, type and active state into display
 * strings for a list row.
 */
using System.Globalization;
using App.Core.Domain;
using App.Desktop.Resources;

namespace App.Desktop.ViewModels;

/// <summary>Zeilen-ViewModel mit Präsentationswerten für die Positionsdatenbank.</summary>
public sealed record CatalogRow(CatalogItem Item)
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// German grouping and at least two decimals, so 1234.5 shows as "1.234,50 €".
    /// </summary>
    public string PriceText => Item.SalesPrice.ToString("#,##0.00## €", German);
    public string VatText => $"{Item.VatRate:0.##} %";
    public string UnitText => Item.Unit?.Name ?? "";
    public string TypeText => Options.Label(Options.LineItemTypes, Item.ItemType);
    public string StatusText => Item.IsActive ? "" : Strings.Catalog_Inactive;

    /// <summary>
    /// Trim drops the leftover space when Number or ShortText is empty.
    /// </summary>
    public override string ToString() => $"{Item.Number} {Item.ShortText}".Trim();
}
