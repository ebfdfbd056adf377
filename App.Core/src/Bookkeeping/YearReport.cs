/*
 * Builds a yearly net summary from invoices and expenses. Create keeps only entries dated in the
 * given year, sums them per calendar month, and ranks customers by invoiced net. The year totals
 * and the difference are then summed from the month rows.
 */
using App.Core.Domain;

namespace App.Core.Bookkeeping;

/// <summary>Monatswerte: Einnahmenbuch (Rechnungen, Netto) und Ausgabenbuch (Netto).</summary>
public sealed record MonthFigures(int Month, decimal RevenueNet, decimal ExpenseNet)
{
    /// <summary>Ergebnis (Netto) – vorläufig, ohne Umsatzsteuer.</summary>
    public decimal Difference => RevenueNet - ExpenseNet;
}

public sealed record CustomerRevenue(string Customer, decimal Net, decimal Share);

/// <summary>Jahreszusammenstellung aus Einnahmen- und Ausgabenbuch (Netto).</summary>
public sealed record YearReport(
    int Year,
    IReadOnlyList<MonthFigures> Months,
    IReadOnlyList<CustomerRevenue> TopCustomers)
{
    public decimal RevenueNet => Months.Sum(m => m.RevenueNet);
    public decimal ExpenseNet => Months.Sum(m => m.ExpenseNet);
    /// <summary>Ergebnis (Netto) – vorläufig, ohne Umsatzsteuer.</summary>
    public decimal Difference => RevenueNet - ExpenseNet;

    public static YearReport Create(
        int year,
        IEnumerable<(Document Invoice, Customer? Customer)> invoices,
        IEnumerable<Expense> expenses)
    {
        var invoiceList = invoices.Where(i => i.Invoice.Date.Year == year).ToList();
        var expenseList = expenses.Where(e => e.Date.Year == year).ToList();

        // There are always twelve entries, and months without data get zero values.
        var months = Enumerable.Range(1, 12).Select(m => new MonthFigures(
            m,
            invoiceList.Where(i => i.Invoice.Date.Month == m).Sum(i => i.Invoice.NetTotal),
            expenseList.Where(e => e.Date.Month == m).Sum(e => e.NetTotal)))
            .ToList();

        var total = invoiceList.Sum(i => i.Invoice.NetTotal);
        // Invoices are keyed by customer number, then display name, then an empty key, so all
        // invoices without a customer fall into one group.
        var customers = invoiceList
            .GroupBy(i => i.Customer?.Number ?? i.Customer?.DisplayName ?? "")
            .Select(g => (Name: g.Select(i => i.Customer?.DisplayName ?? "")
                                  .FirstOrDefault(n => n.Length > 0) ?? "",
                          Net: g.Sum(i => i.Invoice.NetTotal)))
            .Where(c => c.Net != 0)
            .OrderByDescending(c => c.Net)
            .Take(10)
            .Select(c => new CustomerRevenue(c.Name, c.Net,
                total == 0 ? 0 : Math.Round(c.Net / total, 4)))
            .ToList();

        return new YearReport(year, months, customers);
    }
}
