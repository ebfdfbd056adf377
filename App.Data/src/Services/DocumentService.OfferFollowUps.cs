using App.Core.Audit;
using App.Core.Domain;
using App.Core.Documents;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

public sealed partial class DocumentService
{
    /// <summary>
    /// Finalized offers, sent or not yet, without an answer, whose last contact lies at least
    /// <paramref name="days"/> days back, most overdue first. Reads stay on their
    /// own context.
    /// </summary>
    public async Task<IReadOnlyList<OfferFollowUpItem>> ListOfferFollowUpsAsync(int days,
        CancellationToken cancellationToken = default)
    {
        // Reads stay on their own context, so nothing here is tracked or saved.
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);

        // Core decides which offers are pending (OfferFollowUp.IsDue); the query only narrows
        // them to finalized offers that still wait for an answer.
        var offers = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocumentType.Offer && d.FinalizedAt != null
                        && (d.Status == DocumentStatus.Sent || d.Status == DocumentStatus.Finalized))
            .ToListAsync(cancellationToken);

        if (offers.Count == 0)
            return Array.Empty<OfferFollowUpItem>();

        // An offer that already has a successor (a revision, an order confirmation or an invoice
        // made from it) is answered and dropped.
        var offerIds = offers.Select(o => o.Id).ToList();
        var replaced = (await db.Documents.AsNoTracking()
                .Where(d => d.PredecessorId != null && offerIds.Contains(d.PredecessorId.Value))
                .Select(d => d.PredecessorId!.Value)
                .ToListAsync(cancellationToken))
            .ToHashSet();
        // The latest follow-up entry per offer counts as its last follow-up.
        var followUps = (await db.AuditLog.AsNoTracking()
                .Where(e => e.Action == AuditActions.OfferFollowedUp)
                .Select(e => new { e.EntityId, e.Timestamp })
                .ToListAsync(cancellationToken))
            .GroupBy(e => e.EntityId)
            .ToDictionary(g => g.Key!.Value, g => DateOnly.FromDateTime(g.Max(e => e.Timestamp).ToLocalTime()));

        var customerIds = offers.Select(o => o.CustomerId).OfType<Guid>().Distinct().ToList();
        var names = (await db.Customers.AsNoTracking()
                .Where(c => customerIds.Contains(c.Id))
                .ToListAsync(cancellationToken))
            .ToDictionary(c => c.Id, c => c.DisplayName);

        // Today is read once so the filter and the ordering agree; with days 14 and last contact 1
        // March, the offer qualifies from 15 March.
        var today = Today;
        return offers
            .Where(o => !replaced.Contains(o.Id))
            .Select(o => (Offer: o, LastFollowUp: followUps.TryGetValue(o.Id, out var fu) ? fu : (DateOnly?)null))
            .Where(x => OfferFollowUp.IsDue(x.Offer, x.LastFollowUp, today, days))
            .Select(x =>
            {
                var contact = OfferFollowUp.LastContact(x.Offer, x.LastFollowUp);
                return new OfferFollowUpItem(x.Offer,
                    x.Offer.CustomerId is Guid cid && names.TryGetValue(cid, out var nm)
                        ? nm : SnapshotName(x.Offer.CustomerSnapshotJson),
                    contact, x.LastFollowUp, today.DayNumber - contact.DayNumber);
            })
            .OrderByDescending(o => o.DaysWaiting)
            .ToList();
    }
}
