/*
 * Tests the import path from file to preview. ImportFileReader turns a CSV or workbook into
 * headers plus numbered rows, ColumnDetector maps the header texts to catalog or customer fields,
 * and each importer's BuildPreview turns every row into an item carrying errors, warnings and an
 * Include flag. Each test writes its input into a temporary folder owned by the instance, and
 * Dispose deletes that folder with its contents. GermanNumber and the CSV parser are also checked
 * on their own.
 */
using System.Text;
using App.Core.Domain;
using App.Export.Import;
using ClosedXML.Excel;

namespace App.Tests.Export;

public class ImportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("export-import").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The text is written as raw bytes in the given encoding, so the reader has to cope with
    /// whatever encoding the file uses.
    /// </summary>
    private string Csv(string text, Encoding encoding)
    {
        var file = Path.Combine(_folder, "daten.csv");
        File.WriteAllBytes(file, encoding.GetBytes(text));
        return file;
    }

    [Fact]
    public void CatalogImport_ReadsGermanNumbersAndMarksErrorsAndDuplicates()
    {
        // Row 2 has a quoted price with a thousands dot and a decimal comma. Row 3 has an
        // unparsable price and a unit that is not known. Row 4 repeats number A1 from row 2, and
        // row 5 collides with an existing number.
        var table = ImportFileReader.Read(Csv(
            "Artikelnr;Bezeichnung;Einheit;VK-Preis;MwSt\r\n" +
            "A1;Fliesen legen;Stunde;\"1.067,50\";19\r\n" +
            "A2;Silikon;Tube;abc;7\r\n" +
            "A1;Doppelt;Stk;2,5;19\r\n" +
            "B9;Schon da;Stk;3;19\r\n", Encoding.UTF8));
        var mapping = ColumnDetector.DetectCatalogColumns(table.Headers);
        Assert.Equal([CatalogImportField.Number, CatalogImportField.ShortText, CatalogImportField.Unit,
            CatalogImportField.SalesPrice, CatalogImportField.VatRate], mapping);

        // Existing numbers are compared ignoring case, so "b9" matches B9 in row 5. Only Std and
        // Stk count as known units.
        var rows = CatalogImporter.BuildPreview(table, mapping, [new Unit { Name = "Std" }, new Unit { Name = "Stk" }],
            new HashSet<string>(["b9"], StringComparer.OrdinalIgnoreCase));

        // The header counts as row 1, so the first data row is numbered 2.
        Assert.Equal([2, 3, 4, 5], rows.Select(r => r.RowNumber));
        Assert.Equal(1067.5m, rows[0].Item.SalesPrice);
        // "Stunde" has to resolve to the known unit Std, and the item has to be classed as labor.
        Assert.Equal("Std", rows[0].Item.Unit?.Name);
        Assert.Equal(LineItemType.Labor, rows[0].Item.ItemType);
        Assert.True(rows[0].Include);
        Assert.Contains(rows[1].Errors, e => e.Contains("abc"));
        Assert.Single(rows[1].Warnings); // unknown unit "Tube"
        // The duplicate error names both the number and row 2, where that number first appeared.
        Assert.Contains(rows[2].Errors, e => e.Contains("A1") && e.Contains('2'));
        Assert.NotEmpty(rows[3].Errors);
        // Every row with an error is left out, so only the first row stays included.
        Assert.All(rows.Skip(1), r => Assert.False(r.Include));
    }

    [Fact]
    public void CustomerImport_SplitsNamesAndAddressAndMarksDuplicates()
    {
        // On .NET Core, code page 1252 is available only after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The rows are: a private person with a separate house number column and a combined postal
        // code and city; a business whose street already holds the number; a row with only an
        // e-mail; and a "last, first" name that repeats the person from file row 2.
        var table = ImportFileReader.Read(Csv(
            "Kundennr;Firma;Name;Straße;Hausnr;PLZ Ort;E-Mail\r\n" +
            "K7;;Hans Müller;Gartenweg;3;10115 Berlin;hans@example.de\r\n" +
            "K8;Bau AG;;Hafen 1;;20095 Hamburg;\r\n" +
            "K9;;;;;;\"x@y.de\"\r\n" +
            "K10;;Müller, Hans;;;10115 Berlin;\r\n", Encoding.GetEncoding(1252)));
        var mapping = ColumnDetector.DetectCustomerColumns(table.Headers);

        // The existing-key set uses Customer.DuplicateKeyOf with company and postal code, so the
        // business row matches it.
        var rows = CustomerImporter.BuildPreview(table, mapping, new HashSet<string>([Customer.DuplicateKeyOf("Bau AG", "20095")]));

        var hans = rows[0].Item;
        // The name is split at the space, and an empty company makes the customer private.
        Assert.Equal(("Hans", "Müller", CustomerType.Private), (hans.FirstName, hans.LastName, hans.Type));
        // Street and house number are joined with a space, and the combined column is split into
        // postal code and city.
        Assert.Equal(("Gartenweg 3", "10115", "Berlin"), (hans.BillingAddress.Street, hans.BillingAddress.PostalCode, hans.BillingAddress.City));
        // The customer number has no field of its own and has to end up in the notes.
        Assert.Contains("K7", hans.Notes);
        Assert.True(rows[0].Include);
        Assert.Equal(CustomerType.Business, rows[1].Item.Type);
        Assert.False(rows[1].Include); // exists already
        Assert.NotEmpty(rows[2].Errors); // no name
        // The reversed "last, first" form has to be recognised as the same person as file row 2,
        // and the warning points to that row.
        Assert.False(rows[3].Include); // same as row 2 of the file
        Assert.Contains(rows[3].Warnings, w => w.Contains('2'));
    }

    [Fact]
    public void Read_Workbook_KeepsNumbersAndRowNumbers()
    {
        // The header starts at row 2, column 2, so the reader has to locate the used area rather
        // than assume it starts in the first cell.
        var file = Path.Combine(_folder, "katalog.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Katalog");
            sheet.Cell(2, 2).Value = "Nr";
            sheet.Cell(2, 3).Value = "Preis";
            sheet.Cell(3, 2).Value = "A1";
            sheet.Cell(3, 3).Value = 67.5;
            book.SaveAs(file);
        }

        var table = ImportFileReader.Read(file);

        Assert.Equal(["Nr", "Preis"], table.Headers);
        // RowNumber keeps the sheet row (3) rather than an index into the data rows.
        Assert.Equal(3, table.Rows[0].RowNumber);
        Assert.True(GermanNumber.TryParse(table.Rows[0][1], out var price));
        Assert.Equal(67.5m, price);
        // CellText renders the numeric cell in German notation, with a decimal comma.
        Assert.Equal("67,5", ImportFileReader.CellText(table.Rows[0][1]));
    }

    /// <summary>
    /// The cases are: dot and comma together; a trailing currency sign; a dot followed by three
    /// digits read as a thousands separator; a dot followed by two digits read as a decimal point;
    /// and a negative value with a comma.
    /// </summary>
    [Theory]
    [InlineData("1.234,56", 1234.56)]
    [InlineData("12,00 €", 12)]
    [InlineData("1.234", 1234)]
    [InlineData("0.19", 0.19)]
    [InlineData("-3,5", -3.5)]
    public void GermanNumber_ReadsGermanNotation(string text, decimal expected)
    {
        Assert.True(GermanNumber.TryParse(new ImportCell(text), out var value));
        Assert.Equal(expected, value);
    }

    [Fact]
    public void ParseCsv_KeepsQuotedSeparatorsAndLineBreaks()
    {
        // Delimiter detection on the first line counts only the unquoted semicolons. The quoted
        // "b;c" keeps its separator, the quoted field keeps its CRLF and turns doubled quotes into
        // single ones, and then "f" starts the second record.
        var rows = ImportFileReader.ParseCsv("a;\"b;c\";\"d\r\n\"\"e\"\"\"\r\nf", ImportFileReader.DetectDelimiter("a;\"b;c\";d"));
        Assert.Equal(["a", "b;c", "d\r\n\"e\""], rows[0]);
        Assert.Equal(["f"], rows[1]);
        // A separator inside quotes does not count, so the comma wins.
        Assert.Equal(',', ImportFileReader.DetectDelimiter("a,b,\"c;d\""));
    }
}
