/*
 * Records describing a report period and its monthly, open-item and offer totals. The report sums
 * its month rows and compares them with previous-period totals through the percent-change helper,
 * which gives null when the previous value is zero.
 */
namespace App.Core.Reports;

public sealed record PeriodRange(DateOnly From, DateOnly To)
{
    public IReadOnlyList<DateOnly> Months
    {
        get
        {
            var months = new List<DateOnly>();
            // Starts at the first of From's month, so a mid-month From still counts that month:
            // From 15 Mar to 31 May yields Mar, Apr and May.
            for (var m = new DateOnly(From.Year, From.Month, 1); m <= To; m = m.AddMonths(1))
            {
                months.Add(m);
            }

            return months;
        }
    }

    public bool Contains(DateOnly date) => date >= From && date <= To;

    public PeriodRange Previous()
    {
        var count = Months.Count;
        // Steps back by as many whole months as this range covers. For Apr to Jun (three months)
        // this gives 1 Jan to 31 Mar.
        var start = new DateOnly(From.Year, From.Month, 1).AddMonths(-count);
        var end = start.AddMonths(count).AddDays(-1);
        return new PeriodRange(start, end);
    }
}

public sealed record MonthValue(DateOnly Month, decimal Revenue, decimal Expenses)
{
    public decimal Result => Revenue - Expenses;
}

public sealed record OpenItemsSplit(decimal NotDue, decimal Overdue, decimal Dunning)
{
    public decimal Total => NotDue + Overdue + Dunning;
}

public sealed record OfferSplit(
    int Accepted,
    int Rejected,
    int Open,
    decimal AcceptedNet,
    decimal RejectedNet,
    decimal OpenNet)
{
    public int Total => Accepted + Rejected + Open;

    /// <summary>Annahmequote in Prozent (angenommene von angenommenen plus abgelehnten Angeboten); <see langword="null"/>, solange noch keines entschieden ist.</summary>
    public decimal? QuotePercent => Accepted + Rejected == 0
        ? null
        : Math.Round((decimal)Accepted * 100 / (Accepted + Rejected), 0, MidpointRounding.AwayFromZero);
}

public sealed record AnalyticsReport(
    PeriodRange Range,
    IReadOnlyList<MonthValue> Months,
    decimal PreviousRevenue,
    decimal PreviousExpenses,
    OpenItemsSplit OpenItems,
    OfferSplit Offers)
{
    public decimal Revenue => Months.Sum(m => m.Revenue);
    public decimal Expenses => Months.Sum(m => m.Expenses);
    public decimal Result => Revenue - Expenses;

    public decimal? RevenueChange => Analytics.ChangePercent(Revenue, PreviousRevenue);
    public decimal? ExpensesChange => Analytics.ChangePercent(Expenses, PreviousExpenses);
    /// <summary>
    /// The previous result is rebuilt from the two previous totals; when they cancel out to zero,
    /// the change is null.
    /// </summary>
    public decimal? ResultChange => Analytics.ChangePercent(Result, PreviousRevenue - PreviousExpenses);
}
