using App.Core.Calculation;
using App.Core.Domain;
using App.Core.EInvoicing;
using App.Core.Resources;
using App.Core.Validation;

namespace App.Core.Bookkeeping;

/// <summary>
/// Cost logic: net from gross, defaulting, validation, parsing of a received e-invoice.
/// </summary>
public static class ExpenseRules
{
    /// <summary>Tax on a net amount, using the same half-up rounding as documents.</summary>
    public static decimal TaxFor(decimal net, decimal rate) => DocumentCalculator.Round(net * rate / 100m);

    /// <summary>Net of a gross amount.</summary>
    public static decimal NetFromGross(decimal gross, decimal rate) =>
        DocumentCalculator.Round(gross / (1m + rate / 100m));

    /// <summary>Trims text fields, drops zero amount lines and sums per rate.</summary>
    public static void Normalize(Expense expense)
    {
        expense.Supplier = expense.Supplier.Trim();
        // An empty or whitespace document number or note is stored as null, so later checks need
        // only test for null.
        expense.DocumentNumber = string.IsNullOrWhiteSpace(expense.DocumentNumber) ? null : expense.DocumentNumber.Trim();
        expense.Note = string.IsNullOrWhiteSpace(expense.Note) ? null : expense.Note.Trim();

        // Several lines at one rate are merged into one line per rate.
        expense.Amounts = expense.Amounts
            .Where(a => a.Net != 0m || a.Tax != 0m)
            .GroupBy(a => a.VatRate)
            .Select(g => new ExpenseAmount
            {
                VatRate = g.Key,
                Net = g.Sum(a => a.Net),
                Tax = g.Sum(a => a.Tax),
            })
            .OrderByDescending(a => a.VatRate)
            .ToList();
        // Gross is recomputed from the merged lines, so any gross set before normalizing is
        // replaced by the sum of the rate lines.
        expense.Gross = expense.Amounts.Sum(a => a.Gross);
    }

    /// <summary>
    /// Returns every problem found rather than stopping at the first; an empty list means the
    /// expense passed.
    /// </summary>
    public static IReadOnlyList<ValidationError> Validate(Expense expense, DateOnly today)
    {
        var errors = new List<ValidationError>();
        if (string.IsNullOrWhiteSpace(expense.Supplier))
        {
            errors.Add(new ValidationError("Supplier", Messages.Expense_SupplierMissing));
        }

        if (expense.Date == default)
        {
            errors.Add(new ValidationError("Date", Messages.Expense_DateMissing));
        }
        else if (expense.Date > today)
        {
            errors.Add(new ValidationError("Date", Messages.Expense_DateInFuture));
        }

        // Also true when there are no lines at all, so an expense without amounts reports the
        // amount as missing.
        if (expense.Amounts.All(a => a.Net == 0m && a.Tax == 0m))
        {
            errors.Add(new ValidationError("Amounts", Messages.Expense_AmountMissing));
        }

        // Rates are percentages, so only 0 to 100 inclusive is accepted; each bad line adds its
        // own error.
        foreach (var line in expense.Amounts.Where(a => a.VatRate is < 0m or > 100m))
        {
            errors.Add(new ValidationError("Amounts", string.Format(Messages.Expense_RateInvalid, line.VatRate)));
        }

        // A line at a zero rate must not carry any tax.
        foreach (var line in expense.Amounts.Where(a => a.VatRate == 0m && a.Tax != 0m))
        {
            errors.Add(new ValidationError("Amounts", Messages.Expense_TaxWithoutRate));
        }

        if (expense.PaidOn is { } paid && paid > today)
        {
            errors.Add(new ValidationError("PaidOn", Messages.Expense_PaidInFuture));
        }

        return errors;
    }

    /// <summary>
    /// Builds a cost document from a received e-invoice. The invoice number becomes the document number.
    /// </summary>
    public static Expense FromEInvoice(ReceivedInvoice invoice, DateOnly today)
    {
        var expense = new Expense
        {
            Supplier = invoice.Seller.Name,
            DocumentNumber = invoice.Number,
            Date = invoice.Date ?? today,

            // Without a delivery date, the end of the billing period is the service date.
            ServiceDate = invoice.DeliveryDate ?? invoice.PeriodEnd,
            FromEInvoice = true,
        };
        // With no per-rate tax breakdown, one zero-rate line is built from the totals, falling
        // back from net to gross to zero. If the total tax is not zero, that line fails the
        // zero-rate tax check in Validate.
        expense.Amounts = invoice.Taxes.Count == 0
            ? [new ExpenseAmount { VatRate = 0m, Net = invoice.NetTotal ?? invoice.GrossTotal ?? 0m, Tax = invoice.TaxTotal ?? 0m }]
            : invoice.Taxes
                .Select(t => new ExpenseAmount { VatRate = t.Rate, Net = t.Basis, Tax = t.Tax })
                .ToList();
        // Normalizing merges lines that share a rate and drops lines where both net and tax are
        // zero.
        Normalize(expense);
        return expense;
    }
}
