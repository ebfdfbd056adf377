using App.Core.Audit;
using App.Core.Domain;
using App.Core.Documents;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

public sealed partial class DocumentService
{
    /// <summary>
    /// Finalized offers, sent or accepted, whose last contact lies at least
    /// <paramref name="days"/> days back, most overdue first. Reads stay on their
    /// own context.
    /// </summary>
    public async Task<IReadOnlyList<OfferFollowUpItem>> ListOfferFollowUpsAsync(int days,
        CancellationToken cancellationToken = default)
    {
        // Reads stay on their own context, so nothing here is tracked or saved.
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);

        var offers = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocumentType.Offer && d.FinalizedAt != null
                        && (d.Status == DocumentStatus.Sent || d.Status == DocumentStatus.Accepted))
            .ToListAsync(cancellationToken);

        if (offers.Count == 0)
            return Array.Empty<OfferFollowUpItem>();

        // An offer converted into an order is dropped only when some listed offer's ConvertedToId
        // holds its id, so a replaced offer has to be in this same set to be excluded.
        var replaced = offers.Where(o => o.ConvertedToType == DocumentType.Order)
            .Select(o => o.ConvertedToId).OfType<Guid>().ToHashSet();
        // The latest follow-up entry per offer counts as its last contact; offers without any fall
        // back to their finalization date.
        var followUps = (await db.AuditLog.AsNoTracking()
                .Where(e => e.Action == "OfferFollowedUp")
                .Select(e => new { e.EntityId, e.Timestamp })
                .ToListAsync(cancellationToken))
            .GroupBy(e => e.EntityId)
            .ToDictionary(g => g.Key!.Value, g => DateOnly.FromDateTime(g.Max(e => e.Timestamp)));

        var customerIds = offers.Select(o => o.CustomerId).OfType<Guid>().Distinct().ToList();
        var names = (await db.Customers.AsNoTracking()
                .Where(c => customerIds.Contains(c.Id))
                .ToListAsync(cancellationToken))
            .ToDictionary(c => c.Id, c => c.Name);

        // Today is read once so the filter and the ordering agree; with days 14 and last contact 1
        // March, the offer qualifies from 15 March.
        var today = Today;
        // Offers without a due date never appear, even when overdue.
        return offers
            .Where(o => o.DueDate != null && !replaced.Contains(o.Id))
            .Select(o => new
            {
                Offer = o,
                LastContact = followUps.TryGetValue(o.Id, out var fu)
                    ? fu
                    : (DateOnly?)DateOnly.FromDateTime(o.FinalizedAt!.Value)
            })
            .Where(x => x.LastContact is { } lc && lc.AddDays(days) <= today)
            .Select(x => new OfferFollowUpItem(
                x.Offer.Id, x.Offer.DocumentNumber, x.Offer.CustomerId, x.Offer.IssueDate,
                x.Offer.CustomerId is Guid cid && names.TryGetValue(cid, out var nm)
                    ? nm : x.Offer.CustomerSnapshot.Name, x.Offer.DueDate,
                x.LastContact!.Value))
            .OrderByDescending(o => today.DayNumber - o.LastContact.DayNumber)
            .ToList();
    }
}
