using App.Core.Domain;
using App.Core.Payments;

namespace App.Core.Bookkeeping;

/// <summary>
/// A month's invoices, expenses and payments together with the company profile.
/// </summary>
public sealed record MonthData(
    int Year,
    int Month,
    CompanyProfile Company,
    IReadOnlyList<MonthInvoice> Invoices,
    IReadOnlyList<MonthExpense> Expenses,
    IReadOnlyList<MonthPayment> Payments,

    // Open items at month-end.
    IReadOnlyList<OpenItemReportRow> OpenItemsAtMonthEnd)
{
    /// <summary>The first and the last day of the month.</summary>
    public DateOnly FirstDay => new(Year, Month, 1);
    /// <summary>
    /// Going one month forward and one day back gives the true month length, for example 29 for
    /// February 2024.
    /// </summary>
    public DateOnly LastDay => FirstDay.AddMonths(1).AddDays(-1);

    /// <summary>
    /// Zero-padded, so periods sort as text, for example 2024-03.
    /// </summary>
    public string Period => $"{Year:0000}-{Month:00}";
    public string Label => FirstDay.ToString("MMMM yyyy", MonthSummary.Culture);

    /// <summary>The items that are not late.</summary>
    public IEnumerable<MonthInvoice> RegularInvoices => Invoices.Where(i => !i.IsLate);
    public IEnumerable<MonthExpense> RegularExpenses => Expenses.Where(e => !e.IsLate);

    /// <summary>
    /// True when at least one invoice or expense of the month is flagged late.
    /// </summary>
    public bool HasLateItems => Invoices.Any(i => i.IsLate) || Expenses.Any(e => e.IsLate);
}

/// <summary>An invoice together with its customer.</summary>
public sealed record MonthInvoice(Document Document, Customer Customer, bool IsLate);

/// <summary>An expense together with its category.</summary>
public sealed record MonthExpense(Expense Expense, ExpenseCategory Category, bool IsLate);

public sealed record MonthPayment(Payment Payment, Document Invoice, Customer Customer);

/// <summary>
/// Turns a month's invoices, expenses and payments into booking rows.
/// </summary>
public static class MonthBookings
{
    /// <summary>
    /// Invoices are added first, then expenses, then payments. The rows come out in that order as
    /// the builder adds them.
    /// </summary>
    public static BookingResult Build(MonthData data, DatevSettings datev)
    {
        // The builder is set up from the company's chart of accounts and account length together
        // with the export settings.
        var builder = new BookingBuilder(datev, data.Company.ChartOfAccounts, data.Company.AccountLength);
        foreach (var invoice in data.Invoices)
        {
            builder.AddInvoice(invoice.Document, invoice.Customer);
        }

        foreach (var expense in data.Expenses)
        {
            builder.AddExpense(expense.Expense, expense.Category);
        }

        foreach (var payment in data.Payments)
        {
            builder.AddPayment(payment.Payment, payment.Invoice, payment.Customer);
        }

        return builder.Result;
    }
}
