namespace App.Core.Calculation;

/// <summary>One line of a Nachkalkulation — the cost against the sales
/// of the same work.</summary>
public sealed record CostingRow(CostKind Kind, decimal Cost, decimal Sales)
{
    /// <summary>Sales less cost (negative: a loss).</summary>
    public decimal Margin => Sales - Cost;

    /// <summary>The surcharge the actual price came out at, in percent of
    /// the actual cost — so the two sides are comparable to each other
    /// and to what was originally quoted.</summary>
    public decimal? MarkupPercent => Costing.MarkupOf(Cost, Sales);
}
