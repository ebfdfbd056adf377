/*
 * Converts the rows of an imported table into catalog item drafts, each with its own errors and
 * warnings for a preview. BuildPreview loops over the rows and calls Build for each one. Build
 * reads the mapped cells, resolves the unit with FindUnit and the line type with ParseItemType.
 * BuildPreview then adds validator messages and number-clash checks. Unit and type texts are
 * folded with ColumnDetector.Normalize, so these lookups ignore case, umlauts and punctuation.
 */
using App.Core.Domain;
using App.Core.Validation;

namespace App.Export.Import;

/// <summary>Turns a catalog sheet into draft rows: the prices are read culturally (a German sheet says
/// 67,50 for sixty-seven fifty), a line type is taken from a column or the category or guessed from the unit,
/// an unknown unit stays empty as a warning.</summary>
public static class CatalogImporter
{
    /// <summary>
    /// Numbers are checked against existingNumbers first, then against numbers seen earlier in this
    /// file, without regard to case. fileNumbers keeps the row of the first occurrence, so a number
    /// on rows 4 and 9 gives row 9 an error that points to row 4.
    /// </summary>
    public static IReadOnlyList<ImportPreviewRow<CatalogItem>> BuildPreview(ImportTable table,
        IReadOnlyList<CatalogImportField> mapping, IReadOnlyList<Unit> units, IReadOnlySet<string> existingNumbers)
    {
        var rows = new List<ImportPreviewRow<CatalogItem>>();
        var fileNumbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in table.Rows)
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            var item = Build(row, mapping, units, errors, warnings);
            errors.AddRange(CatalogItemValidator.Validate(item).Select(e => e.Message));
            // Rows without a number skip both clash checks and are not recorded, so several empty
            // numbers never report each other.
            if (item.Number.Length > 0)
            {
                // A number already in existingNumbers is never recorded in fileNumbers, so each of
                // its repeats reports the existing-number error rather than a duplicate in the
                // file.
                if (existingNumbers.Contains(item.Number))
                    errors.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.ImportTexts.Error_NumberExists, item.Number));
                else if (fileNumbers.TryGetValue(item.Number, out var first))
                    errors.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.ImportTexts.Error_NumberDuplicateInFile, item.Number, first));
                else fileNumbers[item.Number] = row.RowNumber;
            }
            // Distinct drops repeated error texts, such as one message raised by both the
            // validator and Build; warnings are passed on as they are.
            rows.Add(new ImportPreviewRow<CatalogItem>(row.RowNumber, item, errors.Distinct().ToList(), warnings, true));
        }
        return rows;
    }

    /// <summary>
    /// Build appends to the caller's errors and warnings lists, so each row needs fresh lists. A
    /// field with no column in the mapping (negative index) reads as ImportCell.Empty instead of
    /// failing.
    /// </summary>
    internal static CatalogItem Build(ImportRow row, IReadOnlyList<CatalogImportField> mapping,
        IReadOnlyList<Unit> units, List<string> errors, List<string> warnings)
    {
        ImportCell Value(CatalogImportField field)
        {
            var index = CustomerImporter.Index(mapping, field);
            return index >= 0 ? row[index] : ImportCell.Empty;
        }
        string? Text(CatalogImportField field)
        {
            // Text returns null for blank or whitespace-only cells, so the ?? fallbacks and
            // property patterns below treat those cells as absent.
            var text = ImportFileReader.CellText(Value(field)).Trim();
            return text.Length == 0 ? null : text;
        }

        var item = new CatalogItem
        {
            Number = Text(CatalogImportField.Number) ?? "",
            ShortText = Text(CatalogImportField.ShortText) ?? "",
            LongText = Text(CatalogImportField.LongText),
            Category = Text(CatalogImportField.Category),
        };
        // A missing short text is taken from the first line of the long text, e.g. "Wall
        // paint\nTwo coats" gives "Wall paint".
        if (item.ShortText.Length == 0 && item.LongText is { } longText) item.ShortText = longText.Split('\n')[0].Trim();

        if (Text(CatalogImportField.Unit) is { } unitText)
        {
            // An unrecognised unit leaves Unit and UnitId null and only adds a warning, not an
            // error.
            item.Unit = FindUnit(unitText, units);
            item.UnitId = item.Unit?.Id;
            if (item.Unit is null) warnings.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.ImportTexts.Warning_UnknownUnit, unitText));
        }

        var salesPrice = Value(CatalogImportField.SalesPrice);
        // A missing sales price is only a warning, while a present but unreadable one is an error.
        // The purchase price below is optional, and only an unreadable value is reported.
        if (salesPrice.IsEmpty) warnings.Add(Resources.ImportTexts.Warning_NoPrice);
        else if (GermanNumber.TryParse(salesPrice, out var price)) item.SalesPrice = price;
        else errors.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.ImportTexts.Error_PriceUnreadable, ImportFileReader.CellText(salesPrice)));

        var purchasePrice = Value(CatalogImportField.PurchasePrice);
        if (!purchasePrice.IsEmpty)
        {
            if (GermanNumber.TryParse(purchasePrice, out var price)) item.PurchasePrice = price;
            else errors.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.ImportTexts.Error_PriceUnreadable, ImportFileReader.CellText(purchasePrice)));
        }

        var vat = Value(CatalogImportField.VatRate);
        if (!vat.IsEmpty)
        {
            // The fraction range excludes both ends, so 0.07 becomes 7, while 1 and 0 stay as they
            // are.
            if (GermanNumber.TryParse(vat, out var rate))
                item.VatRate = rate is > 0 and < 1 ? rate * 100 : rate; // "19" or 0.19 - both 19 per cent
            else errors.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.ImportTexts.Error_VatUnreadable, ImportFileReader.CellText(vat)));
        }

        // The type column is tried first, then the category text, and only then the unit: Std, Min
        // and Tag mean labour, and any other unit or no unit means material.
        item.ItemType = ParseItemType(Text(CatalogImportField.ItemType))
            ?? ParseItemType(item.Category)
            ?? (item.Unit?.Name is "Std" or "Min" or "Tag" ? LineItemType.Labor : LineItemType.Material);
        return item;
    }

    /// <summary>The same unit under the usual abbreviations: Std/Stunde/h, Stk/Stueck/St, m/Meter/lfm,
    /// m2/m²/qm, kg/Kilogramm, l/Liter, km/Kilometer, psch/pschl, pauschal. Nothing fits - empty, the user
    /// chooses in the preview.</summary>
    public static Unit? FindUnit(string text, IReadOnlyList<Unit> units)
    {
        // An exact case-insensitive name match wins. Otherwise ² and ³ become digits, the text is
        // normalised and looked up in UnitAliases, and the alias target must exist in units or the
        // result is null. Example: "Stück" becomes "stueck", maps to "Stk" and returns the unit
        // named Stk if present.
        var trimmed = text.Trim();
        var exact = units.FirstOrDefault(u => string.Equals(u.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        var key = ColumnDetector.Normalize(trimmed.Replace("²", "2", StringComparison.Ordinal).Replace("³", "3", StringComparison.Ordinal));
        return UnitAliases.TryGetValue(key, out var name) ? units.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)) : null;
    }

    /// <summary>
    /// Keys are in normalised form and values are unit names looked up in the units list; several
    /// aliases share one target.
    /// </summary>
    private static readonly Dictionary<string, string> UnitAliases = new()
    {
        ["std"] = "Std", ["stunde"] = "Std", ["stunden"] = "Std", ["h"] = "Std", ["std."] = "Std",
        ["min"] = "Min", ["minute"] = "Min", ["minuten"] = "Min",
        ["stk"] = "Stk", ["stueck"] = "Stk", ["st"] = "Stk", ["stck"] = "Stk",
        ["m"] = "m", ["meter"] = "m", ["lfm"] = "m", ["lfdm"] = "m",
        ["m2"] = "m²", ["qm"] = "m²", ["quadratmeter"] = "m²",
        ["m3"] = "m³", ["cbm"] = "m³", ["kubikmeter"] = "m³",
        ["kg"] = "kg", ["kilogramm"] = "kg",
        ["t"] = "t", ["tonne"] = "t", ["tonnen"] = "t",
        ["l"] = "l", ["liter"] = "l", ["ltr"] = "l",
        ["km"] = "km", ["kilometer"] = "km",
        ["pauschal"] = "pauschal", ["pausch"] = "pauschal", ["psch"] = "psch", ["pschl"] = "psch",
        ["tag"] = "Tag", ["tage"] = "Tag", ["tg"] = "Tag",
    };

    /// <summary>
    /// Matches by prefix on the normalised text, checked in the order shown. "Lohnkosten" becomes
    /// "lohnkosten" and gives labour, and "Subunternehmer" gives subcontract. Blank or unmatched
    /// text gives null, so the caller can fall back.
    /// </summary>
    private static LineItemType? ParseItemType(string? text)
    {
        var key = ColumnDetector.Normalize(text ?? "");
        return key switch
        {
            "" => null,
            _ when key.StartsWith("lohn", StringComparison.Ordinal) || key.StartsWith("arbeit", StringComparison.Ordinal) => LineItemType.Labor,
            _ when key.StartsWith("material", StringComparison.Ordinal) || key.StartsWith("ware", StringComparison.Ordinal) => LineItemType.Material,
            _ when key.StartsWith("geraet", StringComparison.Ordinal) || key.StartsWith("maschine", StringComparison.Ordinal) => LineItemType.Equipment,
            _ when key.StartsWith("fahrt", StringComparison.Ordinal) || key.StartsWith("anfahrt", StringComparison.Ordinal) => LineItemType.Travel,
            _ when key.StartsWith("fremd", StringComparison.Ordinal) || key.StartsWith("sub", StringComparison.Ordinal) => LineItemType.Subcontract,
            _ when key.StartsWith("sonst", StringComparison.Ordinal) => LineItemType.Other,
            _ => null,
        };
    }
}
