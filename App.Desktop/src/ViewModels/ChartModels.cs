/*
 * Immutable records hold one chart month's bar heights and tooltip, and one legend entry; both
 * override ToString.
 */
namespace App.Desktop.ViewModels;

public sealed record ChartMonth(string Label, double RevenueHeight, double ExpenseHeight, string ToolTip)
{
    public override string ToString() => ToolTip;
}

public sealed record LegendItem(string ColorKey, string Label, string Value)
{
    /// <summary>
    /// Label "Revenue" with Value "1200" gives "Revenue: 1200".
    /// </summary>
    public override string ToString() => Label + ": " + Value;
}
