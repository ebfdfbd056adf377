/*
 * Lists documents of the requested types for display. The status filter runs in the database and
 * the search filter runs in memory. It loads a narrow projection of document rows and fetches
 * every referenced customer in one query. Each customer name comes from the live customer record,
 * falling back to the JSON snapshot stored on the document.
 */
using App.Core.Customers;
using App.Core.Documents;
using App.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

public sealed partial class DocumentService
{
    public async Task<IReadOnlyList<DocumentListItem>> ListAsync(
        IReadOnlyCollection<DocumentType> types,
        string? search = null, DocumentStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        // Each call uses its own context, disposed on return.
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<Document> query = db.Documents.AsNoTracking()
            .Where(d => types.Contains(d.Type));
        if (status is not null)
        {
            query = query.Where(d => d.Status == status);
        }

        // Only the listed columns are loaded; the snapshot JSON is kept so names can fall back to
        // it.
        var rows = await query
            .Select(d => new
            {
                d.Id, d.Type, d.Kind, d.Status, d.Number, d.Date,
                d.PaymentTermDays, d.ValidUntil, d.CustomerId,
                d.CustomerSnapshotJson, d.Subject, d.GrossTotal, d.CreatedAt
            })
            .ToListAsync(cancellationToken);

        var customerIds = rows.Where(r => r.CustomerId != null)
            .Select(r => r.CustomerId!.Value).Distinct().ToList();
        // A single query covers all distinct customer ids, avoiding one lookup per row.
        var customers = await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, cancellationToken);

        // Due date is derived, e.g. a date of the 1st with 14 payment days gives the 15th; a
        // customer id with no loaded customer uses the snapshot name.
        IEnumerable<DocumentListItem> items = rows.Select(r => new DocumentListItem(
            Id: r.Id,
            Type: r.Type,
            Kind: r.Kind,
            Status: r.Status,
            Number: r.Number,
            Date: r.Date,
            DueDate: r.Date.AddDays(r.PaymentTermDays),
            ValidUntil: r.ValidUntil,
            CustomerName: r.CustomerId is null
                ? SnapshotName(r.CustomerSnapshotJson)
                : customers.TryGetValue(r.CustomerId.Value, out var c) ? c.DisplayName
                : SnapshotName(r.CustomerSnapshotJson),
            Subject: r.Subject,
            GrossTotal: r.GrossTotal));

        // Search runs after names are resolved, because customer names come from either source;
        // null fields count as empty text.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            items = items.Where(i =>
                (i.Number ?? string.Empty).Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (i.CustomerName ?? string.Empty).Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (i.Subject ?? string.Empty).Contains(term, StringComparison.CurrentCultureIgnoreCase));
        }

        return items.OrderBy(i => i.Type)
                    .ThenByDescending(i => i.Date)
                    .ThenByDescending(i => i.Number)
                    .ToList();
    }

    /// <summary>The display name in a customer snapshot; empty without one.</summary>
    private static string SnapshotName(string? json) =>
        json is null ? "" : System.Text.Json.JsonSerializer.Deserialize<Customer>(json)?.DisplayName ?? "";
}
