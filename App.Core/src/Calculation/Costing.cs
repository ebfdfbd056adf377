using App.Core.Domain;

namespace App.Core.Calculation;

/// <summary>The KALKYL (calculation) split: costs by kind and margin development.</summary>
public static class Costing
{
    /// <summary>
    /// Travel is costed as labour; every type not listed here, including ones added later, falls
    /// into Other.
    /// </summary>
    public static CostKind KindOf(LineItemType type) => type switch
    {
        LineItemType.Labor or LineItemType.Travel => CostKind.Labor,
        LineItemType.Material => CostKind.Material,
        _ => CostKind.Other,
    };

    /// <summary>
    /// Price from a markup over cost: cost × (1 + markup%), rounded to whole.
    /// </summary>
    public static decimal PriceFromMarkup(decimal cost, decimal markupPercent) =>
        DocumentCalculator.Round(cost * (1 + markupPercent / 100));

    /// <summary>Markup percent of a price over its cost, one decimal; null when cost is zero.</summary>
    public static decimal? MarkupOf(decimal cost, decimal price) =>
        cost == 0 ? null : Math.Round((price - cost) / cost * 100, 1, MidpointRounding.AwayFromZero);

    /// <summary>A line's cost: quantity × its purchase price (no discount involved).</summary>
    public static decimal LineCost(DocumentLine line) =>
        DocumentCalculator.Round(line.Quantity * (line.PurchasePrice ?? 0));

    /// <summary>
    /// Costs per kind over the billable lines and the resulting margin development.
    /// The document discount is taken off each kind's net.
    /// </summary>
    public static CostingResult Calculate(Document document)
    {
        // Taking the discount per kind keeps the kind rows summing to the discounted document net,
        // apart from rounding.
        var share = document.DocumentDiscountPercent / 100;
        var billable = document.Lines.Where(l => l.IsBillable).ToList();

        var rows = Enum.GetValues<CostKind>().Select(kind =>
        {
            var mine = billable.Where(l => KindOf(l.ItemType) == kind).ToList();
            // Rounding per kind, e.g. a net of 1 005 at 10% gives 1 005 − 101 = 904 of sales.
            var grossNet = mine.Sum(DocumentCalculator.LineNet);
            return new CostingRow(kind, mine.Sum(LineCost),
                grossNet - DocumentCalculator.Round(grossNet * share));
        }).ToList();

        // Lines with a net but no recorded cost count as zero cost.
        var withoutCost = billable.Count(l =>
            !l.PurchasePrice.HasValue && DocumentCalculator.LineNet(l) != 0);
        // Rows always hold one row per CostKind, even one with no lines, so Row never fails on a
        // defined kind.
        return new CostingResult(rows, withoutCost);
    }

    /// <summary>
    /// Re-prices the priceable lines of a kind to a markup over their
    /// recorded purchase price.
    /// Lump-sum and cost-less lines are skipped. Returns how many lines changed.
    /// </summary>
    public static int ApplyMarkup(IEnumerable<DocumentLine> lines, CostKind kind, decimal markupPercent)
    {
        var changed = 0;
        // Only priceable line kinds are re-priced; other line kinds are left untouched whatever
        // their item type.
        foreach (var line in lines.Where(l => l.Kind is LineKind.Normal or LineKind.Optional or LineKind.Alternative))
        {
            // A zero purchase price still counts as recorded, so the line is re-priced to zero.
            if (KindOf(line.ItemType) != kind || line.PurchasePrice is not { } cost || line.IsLumpSum)
                continue;
            line.UnitPrice = PriceFromMarkup(cost, markupPercent);
            changed++;
        }
        return changed;
    }
}

/// <summary>The whole costing page: the kind rows plus the margin development.</summary>
public sealed record CostingResult(IReadOnlyList<CostingRow> Rows, int LinesWithoutCost)
{
    public decimal Cost => Rows.Sum(r => r.Cost);
    public decimal Sales => Rows.Sum(r => r.Sales);
    public decimal Margin => Sales - Cost;
    /// <summary>
    /// Margin is over sales and markup is over cost, e.g. cost 80 and sales 100 give 20.0% and
    /// 25.0%.
    /// </summary>
    public decimal? MarginPercent => Sales == 0 ? null : Math.Round(Margin / Sales * 100, 1, MidpointRounding.AwayFromZero);
    public decimal? MarkupPercent => Costing.MarkupOf(Cost, Sales);

    public CostingRow Row(CostKind kind) => Rows.First(r => r.Kind == kind);
}
