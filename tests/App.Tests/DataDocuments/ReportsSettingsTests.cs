/*
 * Checks the year report, the audit data export and the accounting settings through
 * MonthClosingService, together with the expense category rules. Each test builds the closing
 * service from the Books fixture with the Closings helper. The helper passes in the fixture's
 * document and expense services, so the reports read the data those services wrote.
 */
using App.Core.Bookkeeping;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Settings;
using App.Core.Validation;
using App.Data.Services;
using App.Export.Gdpdu;

namespace App.Tests.DataDocuments;

/// <summary>The reports page and the DATEV settings, through the closing and expense services.</summary>
public sealed class ReportsSettingsTests
{
    /// <summary>
    /// Builds a new closing service on each call from the fixture's database, settings store and
    /// services.
    /// </summary>
    private static MonthClosingService Closings(Books books) =>
        new(books.Folder.Db, books.Folder.Get<ISettingsStore>(), books.Documents, books.Expenses);

    [Fact]
    public async Task Year_report_and_audit_export_read_the_finalised_books()
    {
        using var books = await Books.CreateAsync();
        var invoice = await books.InvoiceAsync(1000m);
        await books.DraftAsync(DocumentType.Invoice, null, ("Entwurf", 1, 50m, LineKind.Normal));
        await books.Expenses.SaveAsync(new Expense
        {
            Supplier = "Holzhandel", DocumentNumber = "H-1", Date = Books.Today,
            Amounts = [new ExpenseAmount { VatRate = 19m, Net = 300m, Tax = 57m }],
        }, null);
        var closings = Closings(books);

        var report = await closings.YearReportAsync(Books.Today.Year);
        // The unfinalised 50 € draft is left out: revenue is the 1,000 € invoice only, less 300 €
        // expense net, giving 700 €.
        Assert.Equal((1000m, 300m, 700m), (report.RevenueNet, report.ExpenseNet, report.Difference));
        // With one customer holding all revenue, its share is 1, a fraction rather than a
        // percentage.
        Assert.Equal(1m, Assert.Single(report.TopCustomers).Share);

        // Only the finalised invoice is exported for the day range; the draft is missing here as
        // well.
        var data = await closings.AuditExportAsync(Books.Today, Books.Today);
        Assert.Equal(invoice.Id, Assert.Single(data.Invoices).Document.Id);
        Assert.Single(data.Expenses);
        var folder = Path.Combine(books.Folder.Paths.Root, "Betriebspruefung");
        // The writer returns the paths it wrote, index.xml among them, into a folder below the
        // books' root.
        Assert.Contains(GdpduExporter.Write(data, ChartOfAccounts.Skr03, folder), f => Path.GetFileName(f) == "index.xml");
        await closings.LogAuditExportAsync(data, folder);
    }

    [Fact]
    public async Task Datev_settings_and_categories_are_checked_saved_and_suggested()
    {
        using var books = await Books.CreateAsync();
        var closings = Closings(books);
        // The record is changed with a with-expression, and the copy read back after saving must
        // compare equal to it.
        var settings = await closings.GetDatevSettingsAsync() with
        {
            DebtorMode = DebtorMode.Collective, CollectiveDebtorAccount = "10000", TaxKeyInput19 = "19",
        };
        await closings.SaveDatevSettingsAsync(settings);
        Assert.Equal(settings, await closings.GetDatevSettingsAsync());
        // A tax key containing a letter is rejected, and the message names the offending value.
        var badKey = await Assert.ThrowsAsync<DomainValidationException>(
            () => closings.SaveDatevSettingsAsync(settings with { TaxKeyInput7 = "8a" }));
        Assert.Equal(string.Format(Messages.Datev_TaxKeyInvalid, "8a"), Books.Message(badKey));

        var badAccount = await Assert.ThrowsAsync<DomainValidationException>(
            () => books.Expenses.SaveCategoriesAsync([new ExpenseCategory { Name = "Fahrzeug", AccountSkr03 = "45a" }]));
        Assert.Equal(string.Format(Messages.Category_AccountInvalid, "45a"), Books.Message(badAccount));
        // Category names are saved trimmed, so the category is found afterwards as Material.
        await books.Expenses.SaveCategoriesAsync([new ExpenseCategory { Name = " Material ", AccountSkr03 = "3400", AccountSkr04 = "5400" }]);
        var material = Assert.Single(await books.Expenses.ListCategoriesAsync(), c => c.Name == "Material");

        await books.Expenses.SaveAsync(new Expense
        {
            Supplier = "Baumarkt", DocumentNumber = "B-2", Date = Books.Today, CategoryId = material.Id,
            Amounts = [new ExpenseAmount { VatRate = 19m, Net = 10m, Tax = 1.9m }],
        }, null);
        // The supplier lookup ignores surrounding spaces and case and returns the category used on
        // that supplier's expense.
        Assert.Equal(material.Id, await books.Expenses.LastCategoryOfAsync(" baumarkt "));
        // A category used by an expense cannot be deleted.
        var inUse = await Assert.ThrowsAsync<DomainValidationException>(() => books.Expenses.DeleteCategoryAsync(material.Id));
        Assert.Equal(Messages.Category_InUse, Books.Message(inUse));
    }
}
