/*
 * Derives a customer's figures from its document list. Only finalized documents count. Revenue
 * sums invoices and cancellations. Open and overdue amounts come from non-cancelled invoices.
 * Offers count only the latest revision of each group, and only if that revision is finalized or
 * sent.
 */
using App.Core.Domain;

namespace App.Core.Reports;

/// <summary>
/// Kundenkennzahlen. Berechnet aus den festgeschriebenen Dokumenten des Kunden statt gepflegter Zahlenfelder.
/// </summary>
public sealed record CustomerFigures(
    decimal RevenueThisYear,
    decimal RevenueTotal,
    decimal OpenGross,
    decimal OverdueGross,
    int OpenOffers,
    decimal OpenOffersNet,
    decimal? AveragePaymentDays,
    DateOnly? CustomerSince,
    DateOnly? LastActivity)
{
    /// <summary>
    /// Gutschriften gehören in die Zahl, ein Entwurf nicht. <paramref name="today"/>
    /// bestimmt das Kalenderjahr des Jahresumsatzes.
    /// </summary>
    public static CustomerFigures Of(IEnumerable<CustomerDocument> documents, DateOnly today)
    {
        // Every later list and the date range build on this filter, so a draft affects no figure.
        List<CustomerDocument> finalized = documents.Where(d => d.IsFinalized).ToList();
        List<CustomerDocument> issued = finalized.Where(d => d.Type is DocumentType.Invoice or DocumentType.Cancellation).ToList();
        List<CustomerDocument> charged = finalized
            .Where(d => d.Type is DocumentType.Invoice && d.Status != DocumentStatus.Cancelled).ToList();

        // Nur die jüngste Revision zählt — die älteren haben dasselbe Thema zum Gegenstand.
        List<CustomerDocument> offers = finalized
            .Where(d => d.Type == DocumentType.Offer)
            .GroupBy(d => d.RevisionGroup)
            .Select(g => g.MaxBy(d => d.Revision)!)
            .Where(o => o.Status is DocumentStatus.Finalized or DocumentStatus.Sent)
            .ToList();

        List<CustomerDocument> delayed = charged.Where(i => i.DaysToPay is not null).ToList();

        decimal ofYear = issued.Where(d => d.Date.Year == today.Year).Sum(d => d.Net);
        decimal total = issued.Sum(d => d.Net);

        // Negative open amounts are clamped to zero, so opens of 100 and -20 give 100, not 80.
        decimal open = charged.Sum(i => Math.Max(0m, i.Open));
        decimal overdue = charged.Where(i => i.IsOverdue).Sum(i => Math.Max(0m, i.Open));

        decimal offerTotal = offers.Sum(o => o.Net);

        // Null when no invoice has DaysToPay; otherwise rounds half away from zero, so 10.5 days
        // becomes 11.
        decimal? average = delayed.Count == 0 ? null : Math.Round((decimal)delayed.Average(i => i.DaysToPay!.Value), 0, MidpointRounding.AwayFromZero);

        // The empty check avoids Min and Max, which throw on an empty sequence of DateOnly.
        DateOnly? since = finalized.Count == 0 ? null : finalized.Min(d => d.Date);
        DateOnly? last = finalized.Count == 0 ? null : finalized.Max(d => d.Date);

        return new CustomerFigures(ofYear, total, open, overdue, offers.Count, offerTotal, average, since, last);
    }
}
