using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

public sealed partial class DocumentService
{
    /// <summary>
    /// Everything that can be answered before a cancellation touches the
    /// document is answered here. Refused, with a message that says why:
    ///   • anything but a finalized invoice
    ///   • an invoice already cancelled
    ///   • an invoice a live, finalized correction already deducts
    /// </summary>
    private static async Task EnsureCorrectableAsync(
        AppDbContext db, Document invoice, CancellationToken cancellationToken)
    {
        // Draft invoices and every other document type are refused here, as is an invoice not yet
        // finalized.
        if (invoice.Type != DocumentType.Invoice || !invoice.IsFinalized)
            throw new DomainValidationException(
                nameof(Document), Messages.Doc_OnlyInvoicesCorrectable);
        // Either sign counts as cancelled: a cancelling document is linked, or the status already
        // says so.
        if (invoice.CancelledById is not null || invoice.Status == DocumentStatus.Cancelled)
            throw new DomainValidationException(
                nameof(Document), Messages.Doc_AlreadyCancelled);

        // An invoice a live correction already deducts is corrected through
        // that correction, never a second time. A cancellation copies the deductions of the
        // invoice it cancels but corrects nothing.
        var correction = await db.DocumentDeductions.AsNoTracking()
            .Where(x => x.ReferencedDocumentId == invoice.Id)
            .Join(db.Documents.AsNoTracking(),
                  x => x.DocumentId, d => d.Id, (x, d) => d)
            .FirstOrDefaultAsync(d => d.Type != DocumentType.Cancellation
                                   && d.FinalizedAt != null
                                   && d.CancelledById == null
                                   && d.Status != DocumentStatus.Cancelled,
                                 cancellationToken);
        // Only a finalized, uncancelled correction blocks. A draft or cancelled correction that
        // deducts this invoice does not, and its number goes into the message so the user can find
        // it.
        if (correction is not null)
            throw new DomainValidationException(
                nameof(Document),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                              Messages.Doc_CorrectionDeducted, correction.Number));
    }

    /// <summary>
    /// The customer dossier's figures: how many documents, offers and
    /// invoices the customer has, the gross still open on the invoices that
    /// count towards the tax office, and the net invoiced this year.
    /// </summary>
    public async Task<CustomerFileSummary> CustomerFileSummaryAsync(
        Guid customerId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);

        // One query loads the documents, and all the figures below come from this list. A
        // customer with no documents gets zero for every count and sum.
        var documents = await db.Documents.AsNoTracking()
            .Where(d => d.CustomerId == customerId)
            .ToListAsync(cancellationToken);

        // The year comes from the local clock and is compared with the document date, not with
        // when it was finalized.
        var year = DateTime.Today.Year;
        // Drafts and cancelled invoices are left out. Only issued, sent and (partly) paid invoices count.
        var counted = documents
            .Where(r => r.Type == DocumentType.Invoice && r.CancelledById == null
                     && r.Status is DocumentStatus.Finalized or DocumentStatus.Sent
                         or DocumentStatus.PartiallyPaid or DocumentStatus.Paid)
            .ToList();
        var openGross = (await WithPaymentStateAsync(db, counted, cancellationToken)).Sum(i => i.State.Open);
        var invoicedNetYear = counted
            .Where(r => r.Date.Year == year)
            .Sum(r => r.NetTotal);

        // The documents count covers every type and status.
        return new CustomerFileSummary(
            Documents:          documents.Count,
            Offers:             documents.Count(r => r.Type == DocumentType.Offer),
            Invoices:           documents.Count(r => r.Type == DocumentType.Invoice),
            OpenGross:          openGross,
            NetRevenueThisYear: invoicedNetYear);
    }

    /// <summary>
    /// The documents of the given types, optionally of one status, searched
    /// by number or customer name, newest first.
    /// </summary>
    public async Task<IReadOnlyList<DocumentListItem>> ByWorkableTypesAsync(
        IReadOnlyCollection<DocumentType> types, DocumentStatus? status, string? search,
        CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // A null status means every status. An empty type list yields an empty result.
        var rows = await db.Documents.AsNoTracking()
            .Where(d => types.Contains(d.Type) && (status == null || d.Status == status))
            .Select(d => new
            {
                d.Id, d.Type, d.Kind, d.Status, d.Number, d.Date,
                d.PaymentTermDays, d.ValidUntil, d.CustomerId, d.Subject, d.GrossTotal,
                d.CreatedAt
            })
            .ToListAsync(cancellationToken);
        var customerIds = rows.Select(r => r.CustomerId).OfType<Guid>().Distinct().ToList();
        var names = (await db.Customers.AsNoTracking()
                .Where(c => customerIds.Contains(c.Id))
                .ToListAsync(cancellationToken))
            .ToDictionary(c => c.Id, c => c.DisplayName);
        // The search runs in memory, ordinal and case-insensitive. A blank or whitespace-only
        // search applies no filter, and a missing number or customer name never matches.
        var term = search?.Trim();
        if (!string.IsNullOrEmpty(term))
            rows = rows.Where(r => (r.Number?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                                || (r.CustomerId is { } c && names.TryGetValue(c, out var n)
                                    && n.Contains(term, StringComparison.OrdinalIgnoreCase))).ToList();
        // Newest means by creation time, not by document date.
        return rows.OrderByDescending(r => r.CreatedAt)
            .Select(r => new DocumentListItem(r.Id, r.Type, r.Kind, r.Status,
                r.Number, r.Date, r.Date.AddDays(r.PaymentTermDays), r.ValidUntil,
                r.CustomerId is { } c ? names.GetValueOrDefault(c, "") : "", r.Subject, r.GrossTotal))
            .ToList();
    }
}
