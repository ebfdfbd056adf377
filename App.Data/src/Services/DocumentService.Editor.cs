using App.Core.Audit;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// Jobs the document editor runs on one document: the next revision of an offer, the customer's
/// answer to an offer, and deleting a draft.
/// </summary>
public sealed partial class DocumentService
{
    /// <summary>
    /// A saved draft of the next revision of an offer. Every revision refers to the first
    /// version, and its number is drawn from that version's (400 → 400-2) when it is finalized.
    /// </summary>
    public async Task<Document> CreateRevisionAsync(Guid offerId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var offer = await WithChildren(db.Documents.AsNoTracking()).FirstAsync(d => d.Id == offerId, cancellationToken);
        var first = offer.RevisionOfId ?? offer.Id;
        var revisions = await db.Documents.Where(d => d.Id == first || d.RevisionOfId == first)
            .Select(d => d.Revision).ToListAsync(cancellationToken);
        var revision = DocumentFactory.CreateRevision(offer, revisions.Max() + 1, Today);
        db.Documents.Add(revision);
        await db.SaveChangesAsync(cancellationToken);
        return revision;
    }

    /// <summary>
    /// Records a new status of a finalized document, e.g. an offer accepted or rejected by the
    /// customer. The status is not part of the document's hash, so the document stays intact.
    /// </summary>
    public async Task SetStatusAsync(Guid id, DocumentStatus status, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var document = await db.Documents.FirstAsync(d => d.Id == id, cancellationToken);
        // Neither does a draft get a status of its own, nor does a finalized document become a draft.
        if (!document.IsFinalized || status == DocumentStatus.Draft)
            throw new InvalidOperationException("Only a finalized document changes its status");
        var before = document.Status;
        document.Status = status;
        await AuditLog.AppendAsync(db, AuditActions.DocumentStatusChanged, nameof(Document), id,
            $"{document.Number}: {before} → {status}", cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Deletes a draft with its lines and deductions; a finalized document is never deleted.</summary>
    public async Task DeleteDraftAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var draft = await WithChildren(db.Documents).FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
        if (draft is null) return;
        if (draft.IsFinalized)
            throw new DomainValidationException(nameof(Document), Messages.Doc_AlreadyFinalized);
        db.Documents.Remove(draft);
        await db.SaveChangesAsync(cancellationToken);
    }
}
