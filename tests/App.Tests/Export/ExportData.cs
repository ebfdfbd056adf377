/*
 * Builds new fixture objects on every call, so a test can change one, as the GDPdU test does with
 * the customer type, without affecting other tests. Month ties the pieces together: the payment of
 * 119 points at the invoice through its Id and matches its full gross.
 */
using App.Core.Bookkeeping;
using App.Core.Domain;

namespace App.Tests.Export;

/// <summary>A month with one invoice, one receipt and one payment, shared by the export tests.</summary>
internal static class ExportData
{
    public static CompanyProfile Company() => new()
    {
        Name = "Muster Bau GmbH", DatevAdvisorNumber = "1234567", DatevClientNumber = "12345",
        Address = new Address { Street = "Hauptstr. 1", PostalCode = "10115", City = "Berlin" },
    };

    public static Customer Customer() => new()
    {
        Number = "10001", Type = CustomerType.Business, CompanyName = "Kunde AG",
        BillingAddress = new Address { Street = "Weg 2", PostalCode = "20095", City = "Hamburg" },
    };

    /// <summary>
    /// The totals are set directly, not calculated, and agree with the line: 2 × 50 = 100 net, 19
    /// tax, 119 gross.
    /// </summary>
    public static Document Invoice(string? pdf = null) => new()
    {
        Type = DocumentType.Invoice, Status = DocumentStatus.Finalized, Number = "RE-2024-001",
        Date = new DateOnly(2024, 3, 5), PdfFileName = pdf, NetTotal = 100m, TaxTotal = 19m, GrossTotal = 119m,
        Lines = [new DocumentLine { Position = 1, ShortText = "Fliesen legen", Quantity = 2, UnitName = "Std", UnitPrice = 50m }],
    };

    public static MonthData Month(string? pdf = null, string? receipt = null)
    {
        var invoice = Invoice(pdf);
        // 50 net plus 9.50 tax at 19 % gives the 59.50 gross.
        var expense = new Expense
        {
            DocumentNumber = "L-77", Date = new DateOnly(2024, 3, 10), Supplier = "Baustoff KG", Gross = 59.50m,
            FileName = receipt, Amounts = [new ExpenseAmount { VatRate = 19m, Net = 50m, Tax = 9.50m }],
        };
        // Both account numbers are set, so the category works with either chart of accounts.
        var category = new ExpenseCategory { Name = "Material", AccountSkr03 = "3400", AccountSkr04 = "5400" };
        var payment = new Payment { Date = new DateOnly(2024, 3, 20), Amount = 119m, DocumentId = invoice.Id };
        // Customer() is called twice, so the invoice and the payment hold separate customer
        // objects. The last list is empty.
        return new MonthData(2024, 3, Company(), [new MonthInvoice(invoice, Customer(), false)],
            [new MonthExpense(expense, category, false)], [new MonthPayment(payment, invoice, Customer())], []);
    }
}
