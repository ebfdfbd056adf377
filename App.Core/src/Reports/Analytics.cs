using App.Core.Domain;

namespace App.Core.Reports;

public static class Analytics
{
    /// <summary>
    /// Kalendermonate der Auswertung, bezogen auf den Stichtag "heute".
    /// </summary>
    public static PeriodRange Range(ReportPeriod period, DateOnly today)
    {
        // The default is twelve full months ending with the current month; for today in May, that
        // is June of last year through May.
        var thisMonth = new DateOnly(today.Year, today.Month, 1);
        return period switch
        {
            ReportPeriod.ThisYear          => new PeriodRange(new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31)),
            ReportPeriod.LastYear          => new PeriodRange(new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31)),
            ReportPeriod.ThisQuarter       => QuarterOf(today),
            _                              => new PeriodRange(thisMonth.AddMonths(-11), thisMonth.AddMonths(1).AddDays(-1)),
        };
    }

    private static PeriodRange QuarterOf(DateOnly day)
    {
        // This maps a month to the first month of its quarter; for example, month 8 gives
        // (7/3*3)+1 = 7.
        var start = new DateOnly(day.Year, ((day.Month - 1) / 3 * 3) + 1, 1);
        return new PeriodRange(start, start.AddMonths(3).AddDays(-1));
    }

    /// <summary>Umsatz und Aufwand je Monat, jeder enthaltene Monat steht auch bei null.</summary>
    public static IReadOnlyList<MonthValue> ByMonth(
        PeriodRange range,
        IEnumerable<(DateOnly Date, decimal Amount)> revenue,
        IEnumerable<(DateOnly Date, decimal Amount)> expenses)
    {
        // Ein Lookup statt einer Abfrage je Monat über alle Belege.
        var incomes = revenue.Where(x => range.Contains(x.Date)).ToLookup(x => (x.Date.Year, x.Date.Month));
        // A lookup returns an empty group for a missing month key, so no existence check is
        // needed.
        var costs = expenses.Where(x => range.Contains(x.Date)).ToLookup(x => (x.Date.Year, x.Date.Month));

        // Every month of the range yields a row; a month with no entries sums to 0.
        return range.Months
            .Select(month => new MonthValue(month, incomes[(month.Year, month.Month)].Sum(x => x.Amount), costs[(month.Year, month.Month)].Sum(x => x.Amount)))
            .ToList();
    }

    /// <summary>Summe der Umsätze oder Aufwände innerhalb einer Auswertungsperiode.</summary>
    public static decimal Sum(PeriodRange range, IEnumerable<(DateOnly Date, decimal Amount)> values)
    {
        return values.Where(x => range.Contains(x.Date)).Sum(x => x.Amount);
    }

    /// <summary>
    /// Die Angebote der Periode, nach ihrem Status gezählt und summiert.
    /// </summary>
    public static OfferSplit SplitOffers(IEnumerable<(DocumentStatus Status, decimal Net)> offers)
    {
        // The offers are materialized once because they are filtered three times below.
        var all = offers.ToList();
        var won = all.Where(o => o.Status == DocumentStatus.Accepted).ToList();
        var lost = all.Where(o => o.Status is DocumentStatus.Rejected or DocumentStatus.Cancelled).ToList();
        var open = all.Where(o => o.Status is not (DocumentStatus.Accepted or DocumentStatus.Rejected or DocumentStatus.Cancelled)).ToList();
        return new OfferSplit(won.Count, lost.Count, open.Count, won.Sum(o => o.Net), lost.Sum(o => o.Net), open.Sum(o => o.Net));
    }

    /// <summary>Offene Posten, aufgeteilt in nicht fällig, überfällig und gemahnt.</summary>
    /// <param name="items">
    /// Offener Betrag, ob der Posten überfällig ist und ob er schon gemahnt wurde.
    /// Gemahnte Posten zählen immer zur dritten Gruppe, auch wenn sie überfällig sind.
    /// </param>
    public static OpenItemsSplit SplitOpenItems(IEnumerable<(decimal Open, bool Overdue, bool Reminded)> items)
    {
        decimal due = 0;
        decimal overdue = 0;
        decimal dunning = 0;
        // Items with zero or negative open amounts are skipped and add to no group.
        foreach (var item in items.Where(i => i.Open > 0))
        {
            var amount = item.Open;
            // Reminded is checked before overdue, so a reminded item that is also overdue lands
            // only in the third total.
            if (item.Reminded)
            {
                dunning += amount;
            }
            else if (item.Overdue)
            {
                overdue += amount;
            }
            else
            {
                due += amount;
            }
        }

        return new OpenItemsSplit(due, overdue, dunning);
    }

    /// <summary>Vorzeichenbehaftete Veränderung in Prozent; ohne Bezugswert kein Wert.</summary>
    public static decimal? ChangePercent(decimal current, decimal previous)
    {
        // A zero base gives no defined ratio, so callers get null instead of an exception.
        if (previous == 0)
        {
            return null;
        }
        // Dividing by the absolute previous value keeps the sign meaningful when the base is
        // negative; for example, current 50 and previous -100 give +150. The result is rounded to
        // whole percent, with halves rounded away from zero.
        return Math.Round((current - previous) / Math.Abs(previous) * 100m, 0, MidpointRounding.AwayFromZero);
    }
}
