/*
 * Writes catalog, open-items, year-report and month-book workbooks through the exporters and reads
 * cells back with ClosedXML. Fixtures come from ExportData, and files go to a per-instance
 * temporary folder that Dispose removes. The assertions use fixed cell positions, so moving a row
 * or column in an exporter breaks them.
 */
using App.Core.Bookkeeping;
using App.Core.Domain;
using App.Core.Payments;
using App.Export.Excel;
using App.Export.Import;
using ClosedXML.Excel;

namespace App.Tests.Export;

public class ExcelExportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("export-xlsx").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void CatalogExporter_WritesOneRowPerItem()
    {
        var file = Path.Combine(_folder, "katalog.xlsx");
        CatalogExporter.Export([new CatalogItem { Number = "A1", ShortText = "Fliesen legen", SalesPrice = 67.5m, PurchasePrice = 40m, ItemType = LineItemType.Labor }], file);

        // The program's own export reads back with every column recognised and both prices kept.
        var table = ImportFileReader.Read(file);
        var mapping = ColumnDetector.DetectCatalogColumns(table.Headers);
        Assert.DoesNotContain(CatalogImportField.Ignore, mapping);
        var back = CatalogImporter.BuildPreview(table, mapping, [], new HashSet<string>())[0].Item;
        Assert.Equal((67.5m, (decimal?)40m), (back.SalesPrice, back.PurchasePrice));

        using var sheet = new XLWorkbook(file);
        // Row 1 holds the headers, so the single item is in row 2.
        var row = sheet.Worksheet(1).Row(2);
        Assert.Equal("A1", row.Cell(1).GetString());
        Assert.Equal("Fliesen legen", row.Cell(2).GetString());
        Assert.Equal(67.5m, row.Cell(5).GetValue<decimal>());
        // The labor item type is written as the word Lohn in column 8.
        Assert.Equal("Lohn", row.Cell(8).GetString());
    }

    [Fact]
    public void OpenItemsExporter_WritesRowsAndTotal()
    {
        var file = Path.Combine(_folder, "op.xlsx");
        OpenItemsExporter.Export([new OpenItemReportRow("RE-1", "Kunde AG", new DateOnly(2024, 3, 1), new DateOnly(2024, 3, 15), 119m, 19m, 100m, 5, "")],
            new DateOnly(2024, 3, 20), file);

        using var book = new XLWorkbook(file);
        var sheet = book.Worksheet(1);
        Assert.Equal("RE-1", sheet.Cell(2, 1).GetString());
        // Column 7 holds the open amount, 100 of the 119 gross. Row 3, below the single item,
        // holds the total, also 100.
        Assert.Equal(100m, sheet.Cell(2, 7).GetValue<decimal>());
        Assert.Equal(100m, sheet.Cell(3, 7).GetValue<decimal>());
    }

    [Fact]
    public void YearReportExporter_WritesMonthsAndTopCustomers()
    {
        var file = Path.Combine(_folder, "jahr.xlsx");
        // The invoice's 100 net falls in March, and the second list is empty.
        var report = YearReport.Create(2024, [(ExportData.Invoice(), ExportData.Customer())], []);
        YearReportExporter.Export(report, "Muster Bau GmbH", file);

        using var book = new XLWorkbook(file);
        // January is in row 5, so March is in row 7, and the total after twelve months is in row
        // 17.
        Assert.Equal(100m, book.Worksheet(1).Cell(7, 2).GetValue<decimal>()); // March
        Assert.Equal(100m, book.Worksheet(1).Cell(17, 2).GetValue<decimal>()); // total
        // The customer list on the second sheet starts in row 4.
        Assert.Equal("Kunde AG", book.Worksheet(2).Cell(4, 1).GetString());
    }

    [Fact]
    public void MonthBooksExporter_WritesInvoiceAndReceiptBooks()
    {
        var data = ExportData.Month();
        var summary = MonthSummary.Create(data, ChartOfAccounts.Skr03);

        // The month books come back as bytes and are opened from memory, not from a file.
        using var outgoing = new XLWorkbook(new MemoryStream(MonthBooksExporter.Outgoing(summary, data)));
        Assert.Equal("RE-2024-001", outgoing.Worksheet(1).Cell(4, 1).GetString());
        // Row 4 holds the only invoice, and one row below, column 11 holds its gross of 119.
        Assert.Equal(119m, outgoing.Worksheet(1).Cell(5, 11).GetValue<decimal>());

        using var incoming = new XLWorkbook(new MemoryStream(MonthBooksExporter.Incoming(summary, data)));
        Assert.Equal("Baustoff KG", incoming.Worksheet(1).Cell(4, 2).GetString());
        // The receipt's gross of 59.50 is 50 net plus 9.50 tax at 19 %.
        Assert.Equal(59.5m, incoming.Worksheet(1).Cell(5, 11).GetValue<decimal>());
    }
}
