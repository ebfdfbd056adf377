/*
 * Drives the import path end to end. A CSV written into the folder is read by ImportFileReader,
 * its headers are mapped by ColumnDetector, and each row becomes a preview in CustomerImporter or
 * CatalogImporter. The rows still marked Include go to CreateManyAsync of the customer or
 * catalogue service. Results are then checked through the services and the audit log.
 */
using System.Text;
using App.Data.Services;
using App.Export.Import;
using Microsoft.EntityFrameworkCore;

namespace App.Tests.Data;

/// <summary>The import wizard's last step: the ticked preview rows go into the database.</summary>
public class ImportIntoDataTests
{
    [Fact]
    public async Task Imported_customers_get_numbers_and_catalogue_items_their_unit()
    {
        using var folder = await DataFolder.CreateAsync();
        var file = Path.Combine(folder.Paths.Root, "import.csv");

        // Semicolon-separated with a header row: the first data row has only a company, the second
        // only a person's name, and the last is entirely empty and does not become a customer.
        File.WriteAllText(file, "Firma;Name;Straße;PLZ;Ort\r\nBau AG;;Hafen 1;20095;Hamburg\r\n;Eva Kurz;Weg 2;10115;Berlin\r\n;;;;\r\n", Encoding.UTF8);
        var table = ImportFileReader.Read(file);
        var customers = folder.Get<CustomerService>();
        var people = CustomerImporter.BuildPreview(table, ColumnDetector.DetectCustomerColumns(table.Headers),
            await customers.GetDuplicateKeysAsync());
        // The file name given here is what the audit entries mention, which the last assertion
        // counts.
        await customers.CreateManyAsync(people.Where(r => r.Include).Select(r => r.Item).ToList(), "import.csv");
        // Numbers come from the customer range in row order, starting at 10000 on a fresh
        // database.
        Assert.Equal([("Bau AG", "10000"), ("Eva Kurz", "10001")],
            (await customers.ListAsync()).Select(c => (c.DisplayName, c.Number)).OrderBy(c => c.Number));

        // The decimal comma in 58,50 must be read as 58.5, and the unit is matched by its name Std
        // among the seeded units.
        File.WriteAllText(file, "Nr;Bezeichnung;Einheit;Preis\r\n1;Montage;Std;58,50\r\n", Encoding.UTF8);
        table = ImportFileReader.Read(file);
        var catalog = folder.Get<CatalogService>();
        var items = CatalogImporter.BuildPreview(table, ColumnDetector.DetectCatalogColumns(table.Headers),
            await folder.Get<UnitService>().ListAsync(), new HashSet<string>());
        await catalog.CreateManyAsync(items.Where(r => r.Include).Select(r => r.Item).ToList(), "import.csv");
        var stored = Assert.Single(await catalog.ListAsync());
        Assert.Equal(("Montage", 58.5m, "Std"), (stored.ShortText, stored.SalesPrice, stored.Unit?.Name));

        await using var db = await folder.Db.CreateDbContextAsync();
        // There is one audit entry per CreateManyAsync call, not per row: three stored records
        // across two calls give two entries.
        Assert.Equal(2, await db.AuditLog.CountAsync(e => e.Summary.Contains("import.csv")));
    }

    [Fact]
    public async Task Rows_the_customer_service_would_refuse_are_errors_and_stay_out()
    {
        using var folder = await DataFolder.CreateAsync();
        var file = Path.Combine(folder.Paths.Root, "import.csv");
        File.WriteAllText(file, "Vorname;Name;Kundenart;Firma\r\nHans;Müller;;\r\n;;Behörde;Stadt Kiel\r\nEva;Kurz;Firma;\r\n", Encoding.UTF8);
        var table = ImportFileReader.Read(file);
        var customers = folder.Get<CustomerService>();
        // The preview applies the customer service's own checks, so rows the service would reject
        // are marked with errors before anything is written.
        var rows = CustomerImporter.BuildPreview(table, ColumnDetector.DetectCustomerColumns(table.Headers), new HashSet<string>());
        Assert.Equal([false, true, true], rows.Select(r => r.Errors.Count > 0));
        // The single stored customer below shows that this flag was ignored.
        rows[1].Include = true; // a row with errors cannot be ticked back in
        await customers.CreateManyAsync(rows.Where(r => r.Include).Select(r => r.Item).ToList(), "import.csv");
        var hans = (await customers.GetAsync(Assert.Single(await customers.ListAsync()).Id))!;
        Assert.Equal(("Hans", "Müller"), (hans.FirstName, hans.LastName));
    }
}
