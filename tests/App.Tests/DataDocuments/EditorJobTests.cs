/*
 * Covers the offer revision, status change, copy and draft deletion jobs of the document service,
 * checking the numbering, integrity and audit effects of each and which document states each job
 * accepts.
 */
using App.Core.Audit;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Tests.DataDocuments;

/// <summary>The jobs the document editor runs besides drafting and finalizing.</summary>
public class EditorJobTests
{
    [Fact]
    public async Task Offer_revision_takes_the_first_number_and_the_answer_is_recorded()
    {
        using var books = await Books.CreateAsync();
        var offer = await books.Documents.FinalizeAsync(
            (await books.DraftAsync(DocumentType.Offer, null, ("Dach", 1, 1000m, LineKind.Normal))).Id);

        // Revisions keep counting along the chain: the second is made from the first offer and the
        // third from the second, which gets revision 3.
        var second = await books.Documents.CreateRevisionAsync(offer.Id);
        var third = await books.Documents.CreateRevisionAsync(second.Id);
        Assert.Equal((offer.Id, 2, 3), (second.RevisionOfId!.Value, second.Revision, third.Revision));
        second = await books.Documents.FinalizeAsync(second.Id);
        // A finalised revision takes the first offer's number with a revision suffix instead of a
        // new number.
        Assert.Equal(offer.Number + "-2", second.Number);

        // Changing the status after finalising keeps the integrity check passing and writes one
        // status-change audit entry.
        await books.Documents.SetStatusAsync(second.Id, DocumentStatus.Accepted);
        Assert.Equal(DocumentStatus.Accepted, (await books.Documents.GetAsync(second.Id))!.Status);
        Assert.True(await books.Documents.VerifyIntegrityAsync(second.Id));
        await using (var db = await books.Folder.Db.CreateDbContextAsync())
            Assert.Single(await db.AuditLog.Where(e => e.Action == AuditActions.DocumentStatusChanged).ToListAsync());
        // The third revision is still a draft, and setting a status on it throws
        // InvalidOperationException, not a validation error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => books.Documents.SetStatusAsync(third.Id, DocumentStatus.Rejected));
    }

    [Fact]
    public async Task Copy_is_a_new_draft_and_only_drafts_are_deleted()
    {
        using var books = await Books.CreateAsync();
        var invoice = await books.InvoiceAsync(100m);

        // The editor's copy: the factory's copy stored as a new draft.
        var copy = DocumentFactory.Copy(invoice, Books.Today);
        await books.Documents.SaveDraftAsync(copy);
        var stored = (await books.Documents.GetAsync(copy.Id))!;
        Assert.NotEqual(invoice.Id, stored.Id);
        Assert.Equal((null, DocumentStatus.Draft, 119m), (stored.Number, stored.Status, stored.GrossTotal));
        Assert.Equal(["Arbeit"], stored.Lines.Select(l => l.ShortText));

        await books.Documents.DeleteDraftAsync(copy.Id);
        Assert.Null(await books.Documents.GetAsync(copy.Id));
        // Deleting a finalised invoice is refused with the already-finalised message, and the
        // invoice stays.
        var refused = await Assert.ThrowsAsync<DomainValidationException>(() => books.Documents.DeleteDraftAsync(invoice.Id));
        Assert.Equal(Messages.Doc_AlreadyFinalized, Books.Message(refused));
        Assert.NotNull(await books.Documents.GetAsync(invoice.Id));
    }
}
