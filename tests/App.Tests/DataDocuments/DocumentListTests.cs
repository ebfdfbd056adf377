/*
 * Checks the document list filters and the offer follow-up list of the document service, each test
 * on its own Books instance.
 */
using App.Core.Domain;

namespace App.Tests.DataDocuments;

public class DocumentListTests
{
    [Fact]
    public async Task Lists_filter_by_type_search_and_status()
    {
        using var books = await Books.CreateAsync();
        var offer = await books.DraftAsync(DocumentType.Offer, null, ("Dach", 1, 100m, LineKind.Normal));
        var invoice = await books.Documents.FinalizeAsync(
            (await books.DraftAsync(DocumentType.Invoice, null, ("Dielen", 1, 50m, LineKind.Normal))).Id);

        // The draft offer is listed too, and the customer name is resolved for the list row.
        var offers = await books.Documents.ListAsync([DocumentType.Offer, DocumentType.OrderConfirmation]);
        Assert.Equal([offer.Id], offers.Select(o => o.Id));
        Assert.Equal("Berg GmbH", offers[0].CustomerName);

        // Search matches the customer name regardless of case, and also the document number; a
        // name not in the books finds nothing.
        Assert.Single(await books.Documents.ListAsync([DocumentType.Invoice], "berg"));
        Assert.Single(await books.Documents.ListAsync([DocumentType.Invoice], invoice.Number));
        Assert.Empty(await books.Documents.ListAsync([DocumentType.Invoice], "Müller"));
        // The status filter keeps the finalised invoice and drops it for Paid, as nothing was
        // paid.
        Assert.Single(await books.Documents.ListAsync([DocumentType.Invoice], null, DocumentStatus.Finalized));
        Assert.Empty(await books.Documents.ListAsync([DocumentType.Invoice], null, DocumentStatus.Paid));
    }

    [Fact]
    public async Task Sent_offer_waits_for_follow_up_until_answered()
    {
        using var books = await Books.CreateAsync();
        var offer = await books.Documents.FinalizeAsync(
            (await books.DraftAsync(DocumentType.Offer, null, ("Dach", 1, 100m, LineKind.Normal))).Id);
        await books.Documents.MarkSentAsync(offer.Id, "E-Mail", "berg@example.org");
        Assert.Equal(DocumentStatus.Sent, (await books.Documents.GetAsync(offer.Id))!.Status);

        // Sent today: due with no waiting time, not yet after one day.
        var due = Assert.Single(await books.Documents.ListOfferFollowUpsAsync(0));
        Assert.Equal((0, (DateOnly?)null), (due.DaysWaiting, due.LastFollowUp));
        Assert.Empty(await books.Documents.ListOfferFollowUpsAsync(1));

        await books.Documents.MarkFollowedUpAsync(offer.Id, "E-Mail", "berg@example.org");
        // Recording a follow-up sets LastFollowUp to today and leaves the offer on the list.
        Assert.Equal(Books.Today, Assert.Single(await books.Documents.ListOfferFollowUpsAsync(0)).LastFollowUp);

        // An order confirmation made from the offer answers it.
        await books.Documents.DeriveAsync(offer.Id, DocumentType.OrderConfirmation);
        Assert.Empty(await books.Documents.ListOfferFollowUpsAsync(0));
    }
}
