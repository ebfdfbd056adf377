/*
 * Builds one month's booking summary from MonthData and a chart of accounts. Revenue lines are
 * grouped by tax case and rate, and expense lines by category name. Invoice and expense rows keep
 * their IsLate flag, and open items pass through unchanged. Invoice amounts come from
 * InvoiceAmounts.PerRate, which feeds the revenue lines, the reverse-charge total and each invoice
 * row. The grouped lists read RegularInvoices and RegularExpenses, while the rows read Invoices
 * and Expenses. The total properties re-sum their lists on every access.
 */
namespace App.Core.Bookkeeping;

using System.Globalization;
using App.Core.Domain;
using App.Core.Payments;
using App.Core.Resources;

/// <summary>
/// The finished booking list for one month: revenue per tax case and rate,
/// expenses per category, the single invoice and expense rows and the open
/// items at month end.
/// </summary>
public sealed record MonthSummary(
    IReadOnlyList<RevenueLine> Revenue,
    decimal ReverseChargeNet,
    IReadOnlyList<ExpenseLine> Expenses,
    IReadOnlyList<InvoiceBookRow> InvoiceRows,
    IReadOnlyList<ExpenseBookRow> ExpenseRows,
    IReadOnlyList<OpenItemReportRow> OpenItems)
{
    /// <summary>
    /// German culture formats numbers in the labels, so with "0.##" a rate of 5.5 prints as "5,5"
    /// and 19 prints as "19".
    /// </summary>
    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("de-DE");

    public decimal RevenueNet => Revenue.Sum(r => r.Net);

    public decimal RevenueTax => Revenue.Sum(r => r.Tax);

    public decimal RevenueGross => Revenue.Sum(r => r.Gross);

    public decimal ExpenseNet => Expenses.Sum(e => e.Net);

    public decimal InputTax => Expenses.Sum(e => e.Tax);

    public decimal ExpenseGross => Expenses.Sum(e => e.Gross);

    public decimal OpenTotal => OpenItems.Sum(o => o.Open);

    public static MonthSummary Create(MonthData data, ChartOfAccounts chart)
    {
        var revenue = new List<RevenueLine>();
        var invoiceAmounts = data.RegularInvoices
            .SelectMany(i => InvoiceAmounts.PerRate(i.Document))
            .ToList();
        // The key is the pair of tax case and rate, so equal rates under different tax cases stay
        // apart. Groups are ordered by the enum value of the tax case, then by highest rate first,
        // so 19 comes before 7.
        foreach (var group in invoiceAmounts
            .GroupBy(a => (a.TaxCase, a.Rate))
            .OrderBy(g => g.Key.TaxCase)
            .ThenByDescending(g => g.Key.Rate))
        {
            revenue.Add(new RevenueLine(
                RevenueLabel(group.Key.TaxCase, group.Key.Rate),
                group.Sum(a => a.Net),
                group.Sum(a => a.Tax)));
        }

        // Expenses without a category collect under the no-category text, and categories sharing a
        // name merge into one line, which is then sorted by name using the current culture.
        List<ExpenseLine> expenses = data.RegularExpenses
            .GroupBy(e => e.Category?.Name ?? DocumentTexts.Month_NoCategory)
            .Select(g => new ExpenseLine(
                g.Key,
                g.Sum(e => e.Expense.NetTotal),
                g.Sum(e => e.Expense.TaxTotal)))
            .OrderBy(e => e.Category, StringComparer.CurrentCulture)
            .ToList();

        // false sorts before true, so on-time invoices come first and late ones last, each part
        // ordered by date and then by the exact number text.
        List<InvoiceBookRow> invoiceRows = data.Invoices
            .OrderBy(i => i.IsLate)
            .ThenBy(i => i.Document.Date)
            .ThenBy(i => i.Document.Number, StringComparer.Ordinal)
            .Select(InvoiceRow)
            .ToList();

        List<ExpenseBookRow> expenseRows = data.Expenses
            .OrderBy(e => e.IsLate)
            .ThenBy(e => e.Expense.Date)
            .ThenBy(e => e.Expense.Supplier, StringComparer.CurrentCulture)
            .Select(e => ExpenseRow(e, chart))
            .ToList();

        // This reuses the same per-rate amounts as the revenue lines, so it equals the sum of
        // every reverse-charge revenue line.
        var reverseChargeNet = invoiceAmounts
            .Where(a => a.TaxCase == TaxCase.ReverseCharge)
            .Sum(a => a.Net);

        return new MonthSummary(revenue, reverseChargeNet, expenses, invoiceRows, expenseRows, data.OpenItemsAtMonthEnd);
    }

    /// <summary>
    /// Only the standard case puts the rate into its label. Other cases get a fixed text, so two
    /// reverse-charge groups with different rates show the same label twice.
    /// </summary>
    static string RevenueLabel(TaxCase taxCase, decimal rate) => taxCase switch
    {
        TaxCase.Kleinunternehmer => DocumentTexts.Month_Revenue_Kleinunternehmer,
        TaxCase.ReverseCharge => DocumentTexts.Month_Revenue_ReverseCharge,
        TaxCase.TaxFree => DocumentTexts.Month_Revenue_TaxFree,
        _ => string.Format(Culture, DocumentTexts.Month_Revenue_Rate, rate.ToString("0.##", Culture)),
    };

    static InvoiceBookRow InvoiceRow(MonthInvoice invoice)
    {
        // Per invoice the same amounts per rate as in the revenue list.
        var amounts = InvoiceAmounts.PerRate(invoice.Document);
        // The 19 and 7 columns take only standard-case amounts at exactly that rate.
        decimal Net(decimal rate) => amounts
            .Where(b => b.TaxCase == TaxCase.Standard && b.Rate == rate)
            .Sum(l => l.Net);
        decimal Tax(decimal rate) => amounts
            .Where(b => b.TaxCase == TaxCase.Standard && b.Rate == rate)
            .Sum(m => m.Tax);
        var document = invoice.Document;
        // Zero-tax amounts not already in the 7 or 19 columns land here, such as reverse charge or
        // a standard 0% amount. A taxed standard amount at, say, 16% lands in no split column but
        // still counts in gross.
        var tax0 = amounts
            .Where(a => a.Tax == 0m && !(a.TaxCase == TaxCase.Standard && a.Rate is 7m or 19m))
            .Sum(a => a.Net);
        return new InvoiceBookRow(
            document.Number ?? "",
            document.Date,
            invoice.Customer?.DisplayName ?? "",
            KindLabel(document),
            TaxCaseLabel(document.TaxCase),
            Net(19m),
            Tax(19m),
            Net(7m),
            Tax(7m),
            tax0,
            amounts.Sum(a => a.Gross),
            invoice.IsLate);
    }

    static ExpenseBookRow ExpenseRow(MonthExpense item, ChartOfAccounts chart)
    {
        var expense = item.Expense;
        // Expense amounts are split by VAT rate alone, with no tax case. Every rate other than 7
        // and 19 adds its net to the rest column.
        decimal Net(decimal rate) => expense.Amounts.Where(b => b.VatRate == rate).Sum(c => c.Net);
        decimal Tax(decimal rate) => expense.Amounts.Where(b => b.VatRate == rate).Sum(c => c.Tax);
        return new ExpenseBookRow(
            expense.Date,
            expense.Supplier,
            expense.DocumentNumber,
            item.Category?.Name ?? DocumentTexts.Month_NoCategory,
            item.Category?.AccountFor(chart),
            Net(19m),
            Tax(19m),
            Net(7m),
            Tax(7m),
            expense.Amounts
                .Where(a => a.VatRate is not (7m or 19m))
                .Sum(a => a.Net),
            expense.Gross,
            expense.PaidOn,
            expense.FileName is null ? null : Path.GetFileName(expense.FileName),
            item.IsLate);
    }

    /// <summary>
    /// A cancellation gets its own title whatever its kind. A progress invoice shows its sequence
    /// number, or 1 when none is set.
    /// </summary>
    public static string KindLabel(Document document) => document switch
    {
        _ when document.Type == DocumentType.Cancellation => DocumentTexts.Title_Cancellation,
        _ => document.Kind switch
        {
            InvoiceKind.Progress => string.Format(
                Culture,
                DocumentTexts.Title_ProgressInvoice,
                document.Sequence ?? 1),
            InvoiceKind.Partial => DocumentTexts.Title_PartialInvoice,
            InvoiceKind.Final => DocumentTexts.Title_FinalInvoice,
            _ => DocumentTexts.Title_Invoice,
        },
    };

    /// <summary>
    /// Any tax case not listed, including Standard, gets the standard label.
    /// </summary>
    public static string TaxCaseLabel(TaxCase taxCase) => taxCase switch
    {
        TaxCase.Kleinunternehmer => DocumentTexts.Month_Revenue_Kleinunternehmer,
        TaxCase.ReverseCharge => DocumentTexts.Month_Revenue_ReverseCharge,
        TaxCase.TaxFree => DocumentTexts.Month_Revenue_TaxFree,
        _ => DocumentTexts.Month_TaxCase_Standard,
    };
}
