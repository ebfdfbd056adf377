using App.Core.Domain;

namespace App.Desktop.ViewModels;

/// <summary>Ein Katalogvorschlag — der Artikel samt Anzeigetext für die Auswahlliste.</summary>
public sealed record CatalogSuggestion(CatalogItem Item)
{
    /// <summary>
    /// The number prefix is left out when empty; a missing unit leaves the text ending in a bare
    /// slash.
    /// </summary>
    public override string ToString() => $"{(Item.Number is { Length: > 0 } n ? n + " · " : "")}{Item.ShortText} · {Item.SalesPrice.ToString("#,##0.00 €", System.Globalization.CultureInfo.CurrentCulture)}/{Item.Unit?.Name}";
}
