/*
 * Tests Costing, which splits purchase cost and discounted sales by cost kind and derives margin
 * and markup, and which reprices costed lines by a markup. It also tests Aufmass, which turns
 * take-off rows into a total and a written take-off. Costed builds a line with a purchase price
 * and an item type.
 */
using App.Core.Calculation;
using App.Core.Domain;
using App.Core.Resources;
using static App.Tests.Core.Make;

namespace App.Tests.Core;

public class CostingTests
{
    private static DocumentLine Costed(int pos, decimal qty, decimal price, decimal? cost, LineItemType type)
    {
        var line = Line(pos, qty, price, type: type);
        line.PurchasePrice = cost;
        return line;
    }

    [Fact]
    public void Costing_splits_cost_and_discounted_sales_by_kind()
    {
        var doc = Doc(DocumentType.Offer,
            Costed(1, 10, 50m, 30m, LineItemType.Labor),
            Costed(2, 1, 50m, 20m, LineItemType.Travel),
            Costed(3, 2, 100m, 60m, LineItemType.Material),
            Costed(4, 1, 100m, null, LineItemType.Equipment),
            Line(5, 1, 999m, kind: LineKind.Optional));
        doc.DocumentDiscountPercent = 10;

        // After the 10 % discount, labour and travel together give 550 → 495 sales at cost 300 +
        // 20. Material gives 200 → 180 at cost 120. The uncosted equipment line lands in Other at
        // cost 0 and is counted in LinesWithoutCost, and the optional line is left out.
        var result = Costing.Calculate(doc);

        Assert.Equal((320m, 495m), (result.Row(CostKind.Labor).Cost, result.Row(CostKind.Labor).Sales));
        Assert.Equal((120m, 180m), (result.Row(CostKind.Material).Cost, result.Row(CostKind.Material).Sales));
        Assert.Equal((0m, 90m), (result.Row(CostKind.Other).Cost, result.Row(CostKind.Other).Sales));
        // Margin 325 of sales 765 is 42.5 %, of cost 440 it is 73.9 %.
        Assert.Equal((325m, 42.5m, 73.9m, 1), (result.Margin, result.MarginPercent, result.MarkupPercent, result.LinesWithoutCost));
    }

    [Fact]
    public void Markup_reprices_only_costed_lines_of_the_kind()
    {
        var material = Costed(1, 1, 0m, 80m, LineItemType.Material);
        var lumpSum = Costed(2, 1, 5m, 80m, LineItemType.Material);
        lumpSum.UnitCode = "LS";
        var labor = Costed(3, 1, 5m, 80m, LineItemType.Labor);
        var noCost = Costed(4, 1, 5m, null, LineItemType.Material);

        // Only the plain costed material line is repriced, 80 × 1.25 = 100. The lump-sum, labour
        // and uncosted lines keep their price, and MarkupOf gives null for a zero cost.
        Assert.Equal(1, Costing.ApplyMarkup([material, lumpSum, labor, noCost], CostKind.Material, 25m));
        Assert.Equal((100m, 5m, 5m), (material.UnitPrice, lumpSum.UnitPrice, labor.UnitPrice));
        Assert.Equal(25.0m, Costing.MarkupOf(80m, 100m));
        Assert.Null(Costing.MarkupOf(0m, 100m));
    }

    [Fact]
    public void Aufmass_multiplies_given_dimensions_subtracts_deductions_and_writes_the_take_off()
    {
        AufmassRow[] rows =
        [
            new("Wand", 2, 3.5m, 2.5m, null),
            new("Fenster", 1, 1.2m, 1.0m, null, Deduct: true),
            new("", 0, null, null, null),
            new("", 3, null, null, null),
        ];

        // 2 × 3.5 × 2.5 = 17.5, less the 1.2 deduction, plus a bare count of 3, gives 19.3, while
        // a zero count adds nothing. The last check shows that 1.0005 rounds up to 1.001.
        Assert.Equal(19.3m, Aufmass.Total(rows));
        Assert.Equal($"{DocumentTexts.Aufmass_Title}\nWand: 2,00 × 3,50 × 2,50 = 17,50\n{DocumentTexts.Aufmass_Deduct} Fenster: "
            + $"1,20 × 1,00 = −1,20\n3,00 = 3,00\n{string.Format(DocumentTexts.Aufmass_Sum, "19,30", "m²")}", Aufmass.Text(rows, "m²"));
        Assert.Equal(1.001m, Aufmass.Total([new("", 1.0005m, null, null, null)]));
    }
}
