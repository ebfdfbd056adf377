/*
 * Renders three report documents to text through DocumentRendererTests.Text and checks that the
 * expected figures appear, written with German thousands and decimal separators. The open-items
 * fixture is shared by the open-items report and the month overview, so changing it moves the
 * expected totals in both tests.
 */
using App.Core.Bookkeeping;
using App.Core.Calculation;
using App.Core.Domain;
using App.Core.Payments;
using App.Documents;

namespace App.Tests.Documents;

public class ReportTests
{
    /// <summary>
    /// In the first row the amounts 1190, 190 and 1000 split the gross into two parts, and 1000 is
    /// the open part. The second row is 595 and fully open.
    /// </summary>
    private static readonly OpenItemReportRow[] OpenItems =
    [
        new("RE-2026-0001", "Erika Mustermann", new(2026, 1, 10), new(2026, 1, 24), 1190m, 190m, 1000m, 37, "1. Mahnung"),
        new("RE-2026-0002", "Bau GmbH", new(2026, 2, 20), new(2026, 3, 6), 595m, 0m, 595m, 0, ""),
    ];

    [Fact]
    public void OpenItemsReport_ListsItemsAndTotals()
    {
        var text = DocumentRendererTests.Text(OpenItemsReport.Render(OpenItems, DocumentRendererTests.Company(false), new DateOnly(2026, 3, 2)));

        Assert.Contains("RE-2026-0001", text);
        Assert.Contains("Bau GmbH", text);
        Assert.Contains("37", text);
        // Sum of both gross amounts: 1190 + 595 = 1785.
        Assert.Contains("1.785,00", text); // gross total
        // Sum of the open amounts: 1000 + 595 = 1595.
        Assert.Contains("1.595,00", text); // open total
        // The as-of date passed to Render, printed day first.
        Assert.Contains("02.03.2026", text);
    }

    [Fact]
    public void MonthOverview_ShowsRevenueInvoicesAndOpenItems()
    {
        var invoice = new Document
        {
            Type = DocumentType.Invoice, Status = DocumentStatus.Finalized, Number = "RE-2026-0007", Date = new(2026, 2, 12),
            Lines = [new DocumentLine { Position = 1, ShortText = "Fenster", Quantity = 2, UnitPrice = 400m, VatRate = 19m }],
        };
        // Fills in the line and document totals before the summary reads them: 2 × 400 = 800 net,
        // and 19 % gives 152 tax and 952 gross.
        DocumentCalculator.Apply(invoice);
        var customer = new Customer { Number = "K-1", Type = CustomerType.Business, CompanyName = "Bau GmbH" };
        var data = new MonthData(2026, 2, DocumentRendererTests.Company(true), [new MonthInvoice(invoice, customer, false)], [], [], OpenItems);
        var summary = MonthSummary.Create(data, ChartOfAccounts.Skr03);

        var text = DocumentRendererTests.Text(new MonthOverviewRenderer().Render(data, summary));

        Assert.Contains("Februar 2026", text);
        Assert.Contains("RE-2026-0007", text);
        Assert.Contains("800,00", text);   // net
        Assert.Contains("952,00", text);   // gross
        Assert.Contains("1.595,00", text); // open at month end
    }

    [Fact]
    public void YearReport_ShowsMonthsTotalsAndTopCustomers()
    {
        // Eleven months at 1000 plus March at 5000 give 16000 revenue. Subtracting twelve times
        // 400 (4800) leaves the 11200 difference.
        var months = Enumerable.Range(1, 12).Select(m => new MonthFigures(m, m == 3 ? 5000m : 1000m, 400m)).ToList();
        var report = new YearReport(2026, months, [new CustomerRevenue("Bau GmbH", 5000m, 0.3125m)]);

        var text = DocumentRendererTests.Text(YearReportDocument.Render(report, "Malerbetrieb Kranz"));

        Assert.Contains("2026", text);
        Assert.Contains("März", text);
        Assert.Contains("16.000,00", text); // revenue
        Assert.Contains("11.200,00", text); // difference
        // The share 0.3125 is shown as a percentage with one decimal, so 31,25 becomes 31,3.
        Assert.Contains("31,3 %", text);
    }
}
