/*
 * Tests DocumentCalculator. It covers per-line rounding, a document discount taken per VAT rate
 * before tax, title groups, optional and text lines, and the labour share enabled by
 * ShowLaborCosts35a. It also covers special tax cases that collapse into one untaxed bucket, the
 * totals Apply stores after deductions, and rounding of halves away from zero.
 */
using App.Core.Calculation;
using App.Core.Domain;
using static App.Tests.Core.Make;

namespace App.Tests.Core;

public class DocumentCalculatorTests
{
    [Fact]
    public void Totals_round_per_line_discount_per_rate_and_tax_after_discount()
    {
        var doc = Doc(DocumentType.Invoice,
            Line(1, 0, 0, kind: LineKind.Title),
            Line(2, 3, 9.99m, discount: 5),                     // 28.4715 → 28.47
            Line(3, 2, 100m, type: LineItemType.Labor),         // 200.00 labour at 19 %
            Line(4, 1, 40m, kind: LineKind.Optional),           // not taxed
            Line(5, 0, 0, kind: LineKind.Title),
            Line(6, 1, 100m, vat: 7),
            Line(7, 0, 0, kind: LineKind.Text));
        doc.Lines[0].ShortText = "Bad";
        doc.Lines[4].ShortText = "Extra";
        doc.DocumentDiscountPercent = 10;
        doc.ShowLaborCosts35a = true;

        var t = DocumentCalculator.Calculate(doc);

        // 19 %: 228.47 − 22.85 = 205.62, tax 39.07; 7 %: 100 − 10 = 90, tax 6.30.
        Assert.Equal([19m, 7m], t.Breakdown.Select(b => b.Rate));
        Assert.Equal((205.62m, 39.07m, 22.85m), (t.Breakdown[0].Net, t.Breakdown[0].Tax, t.Breakdown[0].Discount));
        Assert.Equal((90m, 6.30m), (t.Breakdown[1].Net, t.Breakdown[1].Tax));
        Assert.Equal((328.47m, 32.85m, 295.62m, 45.37m, 340.99m),
            (t.NetBeforeDiscount, t.Discount, t.Net, t.Tax, t.Gross));
        Assert.Equal(40m, t.OptionalNet);
        // The group titled Bad holds 28.47 + 200 and leaves out the optional 40, which appears
        // only as OptionalNet. Total discount 32.85 is 22.85 + 10, and gross 340.99 is 295.62 +
        // 45.37.
        Assert.Equal([("Bad", 228.47m), ("Extra", 100m)], t.Groups.Select(g => (g.Title, g.Net)));
        // Labour 200 less 10 % = 180, grossed up at 19 % = 214.20.
        Assert.Equal(214.20m, t.LaborCosts35aGross);
        Assert.Equal(28.47m, t.Lines.Single(l => l.Position == 2).Net);
        Assert.False(t.Lines.Single(l => l.Position == 4).CountsTowardsTotal);
    }

    [Theory]
    [InlineData(TaxCase.Kleinunternehmer, TaxCategory.Exempt)]
    [InlineData(TaxCase.ReverseCharge, TaxCategory.ReverseCharge)]
    [InlineData(TaxCase.TaxFree, TaxCategory.Exempt)]
    public void Special_tax_cases_put_all_lines_in_one_untaxed_bucket(TaxCase taxCase, TaxCategory category)
    {
        var doc = Doc(DocumentType.Invoice, Line(1, 1, 100m), Line(2, 1, 50m, vat: 7));
        doc.TaxCase = taxCase;

        // Whatever rates the lines carry, all 150 net goes into one rate-0 bucket with the
        // category of the tax case. Gross then equals net, and there is no labour share.
        var t = DocumentCalculator.Calculate(doc);

        var bucket = Assert.Single(t.Breakdown);
        Assert.Equal((0m, category, 150m, 0m), (bucket.Rate, bucket.Category, bucket.Net, bucket.Tax));
        Assert.Equal(150m, t.Gross);
        Assert.Null(t.LaborCosts35aGross);
    }

    [Fact]
    public void Apply_stores_line_nets_and_the_amount_left_after_deductions()
    {
        var doc = Doc(DocumentType.Invoice, Line(1, 10, 100m));
        doc.Deductions.Add(new DocumentDeduction { VatRate = 19, Net = 300m, Tax = 57m });

        // Apply writes the line nets and the totals to the document after the deduction: 1190 less
        // 300 + 57 = 357 leaves 833. The returned totals still show the full 1190.
        var t = DocumentCalculator.Apply(doc);

        Assert.Equal(1000m, doc.Lines[0].LineNet);
        Assert.Equal((700m, 133m, 833m), (doc.NetTotal, doc.TaxTotal, doc.GrossTotal));
        Assert.Equal((1190m, 357m, 833m), (t.Gross, t.DeductedGross, t.RemainingGross));
    }

    [Fact]
    public void Rounding_goes_away_from_zero_and_lump_sum_labour_follows_the_line_sign()
    {
        Assert.Equal(0.13m, DocumentCalculator.Round(0.125m));
        Assert.Equal(-0.13m, DocumentCalculator.Round(-0.125m));

        // The lump-sum line with quantity −1 gives −30 from its LaborAmountNet of 30. A material
        // line gives 0, and a travel line gives its whole net of 50.
        var lumpSum = Line(1, -1, 50m);
        lumpSum.UnitCode = "LS";
        lumpSum.LaborAmountNet = 30m;
        Assert.Equal(-30m, DocumentCalculator.LaborNet(lumpSum));
        Assert.Equal(0m, DocumentCalculator.LaborNet(Line(2, 1, 50m, type: LineItemType.Material)));
        Assert.Equal(50m, DocumentCalculator.LaborNet(Line(3, 1, 50m, type: LineItemType.Travel)));
    }
}
