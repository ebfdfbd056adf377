/*
 * Writes a list of catalog items into a new single-sheet Excel workbook and saves it to the given
 * path. Export puts the localized headers in row 1 and one item per row from row 2. It then
 * applies number formats, bold headers, a frozen header row and fitted column widths before
 * saving. ItemTypeName supplies the display text for column 8.
 */
using App.Core.Domain;
using App.Export.Resources;
using ClosedXML.Excel;

namespace App.Export.Excel;

/// <summary>CatalogExporter — erzeugt die Excel-Datei „Leistungskatalog exportieren".</summary>
public static class CatalogExporter
{
    public static void Export(IReadOnlyList<CatalogItem> items, string file)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(ImportTexts.Export_CatalogSheet);

        string[] headers =
        {
            ImportTexts.Export_Number, ImportTexts.Export_ShortText, ImportTexts.Export_LongText,
            ImportTexts.Export_Unit, ImportTexts.Export_SalesPrice, ImportTexts.Export_PurchasePrice,
            ImportTexts.Export_VatRate, ImportTexts.Export_ItemType, ImportTexts.Export_Category
        };

        for (var i = 0; i < headers.Length; i++)
        {
            sheet.Cell(1, i + 1).Value = headers[i];
        }

        var row = 2;

        foreach (var item in items)
        {
            sheet.Cell(row, 1).Value = item.Number;
            sheet.Cell(row, 2).Value = item.ShortText;
            sheet.Cell(row, 3).Value = item.LongText ?? "";
            sheet.Cell(row, 4).Value = item.Unit?.Name ?? "";
            // Prices stay numeric so the money format below applies to them; a missing purchase
            // price leaves column 6 empty instead of writing zero.
            sheet.Cell(row, 5).Value = item.SalesPrice;

            if (item.PurchasePrice.HasValue)
            {
                sheet.Cell(row, 6).Value = item.PurchasePrice.Value;
            }

            sheet.Cell(row, 7).Value = item.VatRate;
            sheet.Cell(row, 8).Value = ItemTypeName(item.ItemType);
            sheet.Cell(row, 9).Value = item.Category ?? "";
            row++;
        }

        // The text format on column 1 makes item numbers display exactly as written.
        sheet.Column(1).Style.NumberFormat.Format = "@";
        // After the loop, row is one past the last item, so row - 1 is the last data row; with no
        // items Math.Max keeps the range on row 2 instead of reaching up into the header.
        sheet.Range(2, 5, Math.Max(2, row - 1), 6).Style.NumberFormat.Format = "#,##0.00##";
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        // Widths are fitted from row 1 up to row 200 at most.
        sheet.Columns().AdjustToContents(1, Math.Min(row, 200));
        workbook.SaveAs(file);
    }

    /// <summary>
    /// Any type without its own case falls back to the Other text.
    /// </summary>
    public static string ItemTypeName(LineItemType type) => type switch
    {
        LineItemType.Labor => ImportTexts.ItemType_Labor,
        LineItemType.Material => ImportTexts.ItemType_Material,
        LineItemType.Equipment => ImportTexts.ItemType_Equipment,
        LineItemType.Travel => ImportTexts.ItemType_Travel,
        LineItemType.Subcontract => ImportTexts.ItemType_Subcontract,
        _ => ImportTexts.ItemType_Other
    };
}
