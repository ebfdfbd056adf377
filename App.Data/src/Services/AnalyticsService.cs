using App.Core.Reports;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// Prepares the report's income and expense curves from the stored documents. The open-item state
/// (<see cref="Core.Payments.OpenItems.StateOf"/>) is computed from the loaded rows, so the logic
/// matches the customer card and the arithmetic stays in Core.
/// </summary>
public sealed class AnalyticsService(IDbContextFactory<AppDbContext> contextFactory)
{
    /// <summary>
    /// The complete analysis of the report - income, expenses, the result and the outstanding part
    /// of the invoices. The queries only read the sets; the arithmetic itself lies in Core.
    /// </summary>
    public async Task<AnalyticsReport> ReportAsync(
        ReportPeriod period, DateOnly today, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // The previous period is derived from the current range, so both queries below load one
        // span from previous.From to range.To and Core splits it into the two periods.
        var range = Analytics.Range(period, today);
        var previous = range.Previous();

        // Project through an anonymous type, not a value tuple - the provider does not translate those.
        // Only the describing fields arrive; Core works on the pairs.
        var revenueRows = await db.Documents.AsNoTracking()
            .Where(d => (d.Type == Core.Domain.DocumentType.Invoice || d.Type == Core.Domain.DocumentType.Cancellation)
                        && d.FinalizedAt != null
                        && d.Date >= previous.From && d.Date <= range.To)
            .Select(d => new { d.Date, d.NetTotal })
            .ToListAsync(cancellationToken);
        // The anonymous rows are turned into value tuples only after loading, in memory, where no
        // translation is needed.
        var revenue = revenueRows.Select(d => (d.Date, d.NetTotal)).ToList();

        var expenseRows = await db.Expenses.AsNoTracking()
            .Where(e => e.Date >= previous.From && e.Date <= range.To)
            .ToListAsync(cancellationToken);
        var expenses = expenseRows.Select(e => (e.Date, e.NetTotal)).ToList();

        var invoices = await db.Documents.AsNoTracking()
            .Where(d => d.Type == Core.Domain.DocumentType.Invoice && d.FinalizedAt != null
                        && d.CancelledById == null && d.Status != Core.Domain.DocumentStatus.Cancelled)
            .ToListAsync(cancellationToken);
        // All payments are loaded, not only those of the selected invoices, because every
        // finalized, uncancelled invoice is checked for open amounts regardless of the period.
        var payments = await db.Payments.AsNoTracking().ToListAsync(cancellationToken);
        // A lookup returns an empty sequence for an invoice without payments, so StateOf always
        // receives a collection and never a missing key.
        var paymentsById = payments.ToLookup(p => p.DocumentId);

        // Invoices for which a finalized follow-up document already exists count as reminded.
        var reminded = (await db.Documents.AsNoTracking()
            .Where(d => d.Type == Core.Domain.DocumentType.Reminder
                        && d.FinalizedAt != null && d.PredecessorId != null)
            .Select(d => d.PredecessorId!.Value)
            .ToListAsync(cancellationToken)).ToHashSet();

        var items = invoices.Select(i =>
        {
            var state = Core.Payments.OpenItems.StateOf(i, paymentsById[i.Id]);
            // The reminded flag is kept apart from the overdue flag, so an invoice that has been
            // reminded still shows as overdue until it is paid.
            return (state.Open, state.IsOverdue(today), reminded.Contains(i.Id));
        });

        // The revision chain is folded into one - only the latest revision of each offer counts.
        var offerRows = await db.Documents.AsNoTracking()
            .Where(d => d.Type == Core.Domain.DocumentType.Offer && d.FinalizedAt != null
                        && d.Date >= range.From && d.Date <= range.To)
            .Select(d => new
            {
                d.Id, d.RevisionOfId, d.Revision,
                d.Status, d.NetTotal
            })
            .ToListAsync(cancellationToken);

        // Offers are grouped by the first revision's id, since a revision points back through
        // RevisionOfId and the original has none. MaxBy then keeps the highest Revision per group,
        // so an offer revised twice counts once, at its last state. Only revisions dated inside
        // the range are loaded, so the latest revision seen here may not be the latest overall.
        var offers = offerRows
            .GroupBy(o => o.RevisionOfId ?? o.Id)
            .Select(g => g.MaxBy(o => o.Revision)!)
            .Select(o => (o.Status, o.NetTotal));

        return new AnalyticsReport(
            range,
            Months: Analytics.ByMonth(range, revenue, expenses),
            PreviousRevenue: Analytics.Sum(previous, revenue),
            PreviousExpenses: Analytics.Sum(previous, expenses),
            OpenItems: Analytics.SplitOpenItems(items),
            Offers: Analytics.SplitOffers(offers));
    }

    /// <summary>
    /// All of the customer's documents except adjustments, with the open amount, the overdue flag
    /// and how many days after the document date the payment was completed, newest first.
    /// </summary>
    public async Task<IReadOnlyList<CustomerDocument>> CustomerDocumentsAsync(
        Guid customerId, DateOnly today, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        var documents = await db.Documents.AsNoTracking()
            .Where(d => d.CustomerId == customerId
                        && d.Type != Core.Domain.DocumentType.Reminder)
            .ToListAsync(cancellationToken);

        var ids = documents.Select(d => d.Id).ToList();
        var payments = (await db.Payments.AsNoTracking()
            .Where(p => ids.Contains(p.DocumentId))
            .ToListAsync(cancellationToken)).ToLookup(p => p.DocumentId);

        return documents
            .Select(d =>
            {
                // Documents that cannot be paid get no state, so their open amount falls back to
                // zero and they are never overdue.
                var state = Core.Payments.OpenItems.CanBePaid(d)
                    ? Core.Payments.OpenItems.StateOf(d, payments[d.Id])
                    : null;
                // Lateness counts calendar days from the document date to the last payment, for
                // example paid on the 15th for a document of the 3rd gives 12. It is set only once
                // the document is fully paid.
                int? lateness = state is { IsPaid: true, LastPaymentDate: { } paid }
                    ? paid.DayNumber - d.Date.DayNumber
                    : null;

                return new CustomerDocument(
                    d.Id, d.Type, d.Kind, d.Status, d.IsFinalized, d.Number, d.Date, d.Subject,
                    d.NetTotal, d.GrossTotal,
                    state?.Open ?? 0m, state?.IsOverdue(today) ?? false, lateness,
                    d.RevisionOfId ?? d.Id, d.Revision);
            })
            .OrderByDescending(d => d.Date)
            .ThenByDescending(d => d.Number, StringComparer.Ordinal)
            .ToList();
    }
}
