/*
 * Computes a document's totals from its lines. Each line's net is quantity × unit price less its
 * line discount, rounded to cents; a title opens a running subtotal that collects the following
 * lines, and optional and alternative lines are summed separately. Billable lines are then grouped
 * by effective VAT rate, and the document discount is taken off each rate bucket before that
 * bucket is taxed. The buckets add up to net, tax and gross. Calculate only reads the document;
 * Apply calls it and writes the per-line nets and the totals remaining after deductions back onto
 * the document.
 */
using App.Core.Domain;

namespace App.Core.Calculation;

/// <summary>
/// DeductedNet and DeductedTax default to zero, so the Remaining values equal the plain totals when
/// there are no deductions.
/// </summary>
public sealed record DocumentTotals(
    IReadOnlyList<LineResult> Lines,
    IReadOnlyList<VatBreakdown> Breakdown,
    IReadOnlyList<GroupSubtotal> Groups,
    decimal NetBeforeDiscount,
    decimal Discount,
    decimal Net,
    decimal Tax,
    decimal Gross,
    decimal? LaborCosts35aGross,
    decimal OptionalNet,
    decimal DeductedNet = 0,
    decimal DeductedTax = 0)
{
    /// <summary>Already-invoiced (deducted) stand in Brutto.</summary>
    public decimal DeductedGross => DeductedNet + DeductedTax;
    /// <summary>Remaining Netto to bill after deductions.</summary>
    public decimal RemainingNet => Net - DeductedNet;
    public decimal RemainingTax => Tax - DeductedTax;
    public decimal RemainingGross => Gross - DeductedGross;
}

/// <summary>
/// Transparent, deterministic arithmetic:
/// per-line net (rounded) → subtotals per title → document discount per tax rate
/// → tax per rate AFTER the discount. Only billable lines are taxed.
/// </summary>
public static class DocumentCalculator
{
    public static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static decimal LineNet(DocumentLine line) =>
        Round(line.Quantity * line.UnitPrice * (1 - line.DiscountPercent / 100));

    public static DocumentTotals Calculate(Document document)
    {
        var lines = new List<LineResult>();
        var groups = new List<GroupSubtotal>();
        GroupSubtotal? current = null;
        var optionalNet = 0m;

        // Lines are walked in position order because a title's subtotal collects only the lines
        // after it, up to the next title; lines before the first title belong to no group.
        foreach (var line in document.Lines.OrderBy(l => l.Position))
        {
            switch (line.Kind)
            {
                case LineKind.Title:
                    // A title's group is closed only when the next title appears; the last open
                    // group is added after the loop.
                    if (current is not null) { groups.Add(current); }
                    current = new GroupSubtotal(line.Position, line.ShortText, 0);
                    lines.Add(new LineResult(line.Position, 0, false));
                    break;
                case LineKind.Text:
                    lines.Add(new LineResult(line.Position, 0, false));
                    break;
                case LineKind.Optional:
                case LineKind.Alternative:
                    var optNet = LineNet(line);
                    optionalNet += optNet;
                    // These nets are reported with CountsTowardsTotal false and are never added to
                    // the current group's subtotal.
                    lines.Add(new LineResult(line.Position, optNet, false));
                    break;
                default:
                    var lineNet = LineNet(line);
                    lines.Add(new LineResult(line.Position, lineNet, true));
                    if (current is not null)
                    {
                        // GroupSubtotal is a record, so the running subtotal is replaced with a
                        // copy instead of being changed.
                        current = current with { Net = current.Net + lineNet };
                    }

                    break;
            }
        }
        if (current is not null) { groups.Add(current); }

        var billable = document.Lines.Where(l => l.IsBillable).ToList();
        var docDiscount = document.DocumentDiscountPercent / 100;

        var breakdown = new List<VatBreakdown>();
        // Buckets are listed highest rate first. Under any tax case other than Standard, every
        // line maps to rate 0, giving a single bucket.
        foreach (var bucket in billable
                     .GroupBy(l => EffectiveRate(document.TaxCase, l.VatRate))
                     .OrderByDescending(g => g.Key))
        {
            var gross = bucket.Sum(LineNet);
            // Rounding happens per bucket. Example: bucket net 100.00 at 19% with a 10% document
            // discount gives discount 10.00, net 90.00 and tax 17.10.
            var discount = Round(gross * docDiscount);
            var bNet = gross - discount;
            var tax = Round(bNet * bucket.Key / 100);
            breakdown.Add(new VatBreakdown(bucket.Key, CategoryFor(document.TaxCase, bucket.Key), gross, discount, bNet, tax));
        }

        var net = breakdown.Sum(b => b.Net);
        var tax2 = breakdown.Sum(b => b.Tax);

        // When the document does not show it, the value stays null rather than zero.
        decimal? laborCosts35a = document.ShowLaborCosts35a
            ? LaborCosts35a(document, billable, docDiscount)
            : null;

        return new DocumentTotals(
            lines,
            breakdown,
            groups,
            breakdown.Sum(b => b.NetBeforeDiscount),
            breakdown.Sum(b => b.Discount),
            net,
            tax2,
            net + tax2,
            laborCosts35a,
            optionalNet,
            document.Deductions.Sum(x => x.Net),
            document.Deductions.Sum(x => x.Tax));
    }

    /// <summary>
    /// Persists the calculated per-line nets and the document totals.
    /// </summary>
    public static DocumentTotals Apply(Document document)
    {
        var totals = Calculate(document);
        foreach (var line in document.Lines)
        {
            // Calculate makes one result per line, so a match is found; if positions repeat, every
            // line with that position gets the first match's net.
            line.LineNet = totals.Lines.First(l => l.Position == line.Position).Net;
        }
        // Stored totals are the remaining amount after prior deductions.
        document.NetTotal = totals.RemainingNet;
        document.TaxTotal = totals.RemainingTax;
        document.GrossTotal = totals.RemainingGross;
        document.LaborCosts35aGross = totals.LaborCosts35aGross;
        return totals;
    }

    /// <summary>
    /// Any tax case other than Standard maps every line to rate 0, so all billable lines fall into a
    /// single bucket.
    /// </summary>
    public static decimal EffectiveRate(TaxCase taxCase, decimal lineRate) =>
        taxCase == TaxCase.Standard ? lineRate : 0;

    public static TaxCategory CategoryFor(TaxCase taxCase, decimal rate) =>
        taxCase switch
        {
            TaxCase.Kleinunternehmer => TaxCategory.Exempt,
            TaxCase.TaxFree => TaxCategory.Exempt,
            TaxCase.ReverseCharge => TaxCategory.ReverseCharge,
            _ => rate == 0 ? TaxCategory.ZeroRated : TaxCategory.Standard
        };

    /// <summary>
    /// §35a EStG: labour costs per tax rate, reduced by the same
    /// document-discount share, then grossed up with that rate.
    /// Lump-sum positions contribute their labour amount, signed like the line.
    /// </summary>
    private static decimal LaborCosts35a(Document document, List<DocumentLine> billable, decimal discountShare)
    {
        var sum = 0m;
        foreach (var bucket in billable.GroupBy(l => EffectiveRate(document.TaxCase, l.VatRate)))
        {
            var bucketLabor = bucket.Sum(LaborNet);
            var effLabor = bucketLabor - Round(bucketLabor * discountShare);
            // Example: 200.00 labour with a 5% discount leaves 190.00, which grossed up at 19%
            // gives 226.10.
            sum += Round(effLabor * (1 + bucket.Key / 100));
        }
        return sum;
    }

    public static decimal LaborNet(DocumentLine line)
    {
        if (line.IsLumpSum)
        {
            // The magnitude of the recorded labour amount takes the sign of the line net, so a
            // negative lump sum lowers the labour total. A missing amount counts as zero.
            var absolute = Math.Abs(line.LaborAmountNet ?? 0);
            return LineNet(line) < 0 ? -absolute : absolute;
        }
        return line.ItemType is LineItemType.Labor or LineItemType.Travel
            ? LineNet(line)
            : 0;
    }
}
