using App.Core.Calculation;
using App.Core.Domain;

namespace App.Core.Bookkeeping;

/// <summary>Net and tax amount recorded for one rate of an invoice.</summary>
public sealed record InvoiceRateAmount(decimal Rate, TaxCase TaxCase, decimal Net, decimal Tax)
{
    /// <summary>The gross amount of this rate.</summary>
    public decimal Gross => Net + Tax;
}

/// <summary>Computes the per-rate net and tax amounts of a document.</summary>
public static class InvoiceAmounts
{
    /// <summary>
    /// The net and tax amount per rate of the document's line items, less its deductions.
    /// Rates whose net and tax both come to zero yield no entry.
    /// </summary>
    public static IReadOnlyList<InvoiceRateAmount> PerRate(Document document)
    {
        DocumentTotals totals = DocumentCalculator.Calculate(document);
        var rates = new List<InvoiceRateAmount>();
        // Rates come from both the line items and the deductions, so a deduction at a rate no item
        // carries still yields an entry, with a negative net and tax. Entries run from the highest
        // rate down.
        foreach (decimal rate in totals.Breakdown.Select(b => b.Rate)
                                       .Union(document.Deductions.Select(d => d.VatRate))
                                       .OrderByDescending(r => r))
        {
            decimal net = totals.Breakdown.Where(b => b.Rate == rate).Sum(b => b.Net)
                        - document.Deductions.Where(d => d.VatRate == rate).Sum(d => d.Net);
            decimal tax = totals.Breakdown.Where(b => b.Rate == rate).Sum(b => b.Tax)
                        - document.Deductions.Where(d => d.VatRate == rate).Sum(d => d.Tax);
            // A rate is dropped only when both sums are zero; for example, a deduction that
            // cancels the net but leaves 0.01 tax keeps its entry.
            if (net != 0 || tax != 0)
            {
                // Every entry takes the document's single tax case.
                rates.Add(new InvoiceRateAmount(rate, document.TaxCase, net, tax));
            }
        }
        return rates;
    }
}
