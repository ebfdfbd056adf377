/*
 * Drives the document service end to end through the shared Books fixture. Drafts are saved, then
 * finalised into numbered, hashed documents with a stored PDF and, for ZUGFeRD, a stored XML.
 * Finalised documents are then derived, corrected, cancelled or billed in parts. Each test starts
 * its own Books instance, and the first invoice in it gets number 00001. Refusals surface as
 * DomainValidationException, and Books.Message pulls out the text compared against the Messages
 * resources. FinalizeAsync takes only an id, so any change made on a draft must go through
 * SaveDraftAsync first.
 */
using System.Globalization;
using App.Core.Audit;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Resources;
using App.Core.Validation;
using App.Data.Services;
using Microsoft.EntityFrameworkCore;

namespace App.Tests.DataDocuments;

public class DocumentFlowTests
{
    [Fact]
    public async Task Draft_is_finalised_with_number_lock_hash_audit_entry_and_stored_pdf()
    {
        using var books = await Books.CreateAsync();
        // Two units at 100 € give 200 € net; the asserted 238 € gross is that plus 38 € VAT, a 19
        // % rate, while Number stays null until finalising.
        var draft = await books.DraftAsync(DocumentType.Invoice, null, ("Dielen", 2, 100m, LineKind.Normal));
        Assert.Null(draft.Number);
        Assert.Equal(238m, draft.GrossTotal);

        // FinalizeAsync assigns the number, copies the customer into CustomerSnapshotJson, stores
        // the PDF, writes an audit entry and leaves the document in a state that
        // VerifyIntegrityAsync accepts.
        var invoice = await books.Documents.FinalizeAsync(draft.Id);
        Assert.Equal($"RE-{Books.Today.Year}-00001", invoice.Number);
        Assert.Equal(DocumentStatus.Finalized, invoice.Status);
        Assert.Contains("Berg GmbH", invoice.CustomerSnapshotJson);
        Assert.True(File.Exists(books.Documents.PdfPath(invoice)));
        Assert.True(await books.Documents.VerifyIntegrityAsync(invoice.Id));
        // A separate context reads the audit table directly; exactly one DocumentFinalized entry
        // must exist for this document.
        await using (var db = await books.Folder.Db.CreateDbContextAsync())
            Assert.Single(await db.AuditLog.Where(e => e.Action == AuditActions.DocumentFinalized && e.EntityId == invoice.Id).ToListAsync());
        // The stored file must begin with the PDF signature, not hold some other content.
        Assert.StartsWith("%PDF", await File.ReadAllTextAsync(books.Documents.PdfPath(invoice)!));

        // A ZUGFeRD invoice stores its XML beside the PDF that embeds it.
        var zugferd = await books.DraftAsync(DocumentType.Invoice, null, ("Dielen", 1, 10m, LineKind.Normal));
        // The format is set on the draft object and saved before finalising, since FinalizeAsync
        // takes only the id.
        zugferd.InvoiceFormat = InvoiceFormat.Zugferd;
        zugferd = await books.Documents.FinalizeAsync((await books.Documents.SaveDraftAsync(zugferd)).Id);
        // Invoices share one counter whatever their format, so the second one gets 00002.
        Assert.Equal($"RE-{Books.Today.Year}-00002", zugferd.Number);
        // The number assigned at finalising appears inside the stored XML.
        Assert.Contains(zugferd.Number, await File.ReadAllTextAsync(books.Documents.XmlPath(zugferd)!));
        Assert.True(await books.Documents.VerifyIntegrityAsync(zugferd.Id));

        // Refused: finalising twice and editing a finalised document; a changed PDF is detected.
        var twice = await Assert.ThrowsAsync<DomainValidationException>(() => books.Documents.FinalizeAsync(invoice.Id));
        Assert.Equal(Messages.Doc_AlreadyFinalized, Books.Message(twice));
        var stored = (await books.Documents.GetAsync(invoice.Id))!;
        // The change exists only on the loaded copy; SaveDraftAsync refuses it, and reloading
        // shows the stored gross total untouched.
        stored.Lines[0].UnitPrice = 1m;
        await Assert.ThrowsAsync<DomainValidationException>(() => books.Documents.SaveDraftAsync(stored));
        Assert.Equal(238m, (await books.Documents.GetAsync(invoice.Id))!.GrossTotal);
        // Overwriting only the file on disk makes verification fail, so the integrity check covers
        // the stored PDF and not just the database row.
        await File.WriteAllTextAsync(books.Documents.PdfPath(invoice)!, "changed");
        Assert.False(await books.Documents.VerifyIntegrityAsync(invoice.Id));
    }

    [Fact]
    public async Task Finalising_refuses_invalid_documents_and_a_blocking_licence()
    {
        // A trial that ran out leaves the program read-only.
        using var books = await Books.CreateAsync(Books.LicenceGate.Trial(daysAgo: 40));
        var draft = await books.DraftAsync(DocumentType.Invoice, null, ("Dielen", 1, 100m, LineKind.Normal));
        // With the trial ended 40 days ago the gate refuses finalising; only a non-empty message
        // is checked, and the draft keeps no number afterwards.
        var blocked = await Assert.ThrowsAsync<DomainValidationException>(() => books.Documents.FinalizeAsync(draft.Id));
        Assert.NotEmpty(Books.Message(blocked));
        Assert.Null((await books.Documents.GetAsync(draft.Id))!.Number);

        using var open = await Books.CreateAsync();
        // A draft made without lines fails validation; the error list must contain the no-lines
        // message, and nothing gets numbered.
        var empty = await open.DraftAsync(DocumentType.Invoice);
        var invalid = await Assert.ThrowsAsync<DomainValidationException>(() => open.Documents.FinalizeAsync(empty.Id));
        Assert.Contains(invalid.Errors, e => e.Message == Messages.Doc_NoLines);
        Assert.Null((await open.Documents.GetAsync(empty.Id))!.Number);

        // A Kleinunternehmer invoice that takes the year's revenue past 100,000 € (§ 19 UStG since 2025).
        var companies = open.Folder.Get<CompanyProfileService>();
        var company = await companies.GetAsync();
        // The company is switched to small-business status with a start date in an earlier year,
        // so the status applies to the drafts made next.
        company.IsKleinunternehmer = true;
        company.KleinunternehmerSince = new DateOnly(2020, 1, 1);
        await companies.SaveAsync(company);
        var small = await open.DraftAsync(DocumentType.Invoice, null, ("Dach", 1, 30_000m, LineKind.Normal));
        // The draft takes its tax case from the saved company profile when it is created.
        Assert.Equal(TaxCase.Kleinunternehmer, small.TaxCase);
        await open.Documents.FinalizeAsync(small.Id);
        var large = await open.DraftAsync(DocumentType.Invoice, null, ("Dach", 1, 71_000m, LineKind.Normal));
        // 30,000 € already finalised plus 71,000 € gives 101,000 €, past the 100,000 € limit, so
        // finalising the second invoice throws the dedicated limit exception and not a validation
        // error.
        await Assert.ThrowsAsync<KleinunternehmerLimitExceededException>(() => open.Documents.FinalizeAsync(large.Id));
    }

    [Fact]
    public async Task Offer_becomes_an_invoice_with_the_accepted_optional_lines()
    {
        using var books = await Books.CreateAsync();
        // Optional lines are carried on the offer but left out of its totals: only the 1,000 €
        // Dach line counts towards NetTotal.
        var offer = await books.DraftAsync(DocumentType.Offer, null,
            ("Dach", 1, 1000m, LineKind.Normal), ("Rinne", 1, 200m, LineKind.Optional), ("Fenster", 1, 300m, LineKind.Optional));
        Assert.Equal(1000m, offer.NetTotal);
        offer = await books.Documents.FinalizeAsync(offer.Id);
        // Offers are numbered with their own prefix.
        Assert.StartsWith("AN-", offer.Number);

        var rinne = offer.Lines.Single(l => l.ShortText == "Rinne").Id;
        // DeriveAsync takes the ids of the accepted optional lines; Rinne is accepted and Fenster
        // is not, so the invoice gets Dach and Rinne only.
        var invoice = await books.Documents.DeriveAsync(offer.Id, DocumentType.Invoice, [rinne]);
        var stored = (await books.Documents.GetAsync(invoice.Id))!;
        Assert.Equal(["Dach", "Rinne"], stored.Lines.Select(l => l.ShortText));
        // Accepted optional lines become normal lines and so count in the invoice total: 1,000 € +
        // 200 € = 1,200 € net.
        Assert.All(stored.Lines, l => Assert.Equal(LineKind.Normal, l.Kind));
        Assert.Equal(offer.Id, stored.PredecessorId);
        Assert.Equal(1200m, stored.NetTotal);
        // Once an invoice was derived, the offer is not listed for follow-up.
        Assert.Empty(await books.Documents.ListOfferFollowUpsAsync(0));
    }

    [Fact]
    public async Task Correction_replaces_a_finalised_invoice()
    {
        using var books = await Books.CreateAsync();
        var zugferd = await books.DraftAsync(DocumentType.Invoice, null, ("Arbeit", 1, 100m, LineKind.Normal));
        zugferd.InvoiceFormat = InvoiceFormat.Zugferd;
        // A ZUGFeRD invoice of 100 € net (119 € gross) is finalised, so its cancellation later
        // gets an XML file as well.
        var invoice = await books.Documents.FinalizeAsync((await books.Documents.SaveDraftAsync(zugferd)).Id);
        // The customer moves after the invoice; the cancellation's XML keeps the invoice's address, as its PDF does.
        books.Customer.BillingAddress.Street = "Neue Allee 99";
        await books.Folder.Get<CustomerService>().UpdateAsync(books.Customer);
        var draft = await books.DraftAsync(DocumentType.Invoice, null, ("Arbeit", 1, 5m, LineKind.Normal));
        // A draft is refused even though its type is Invoice.
        var notYet = await Assert.ThrowsAsync<DomainValidationException>(() => books.Documents.CreateCorrectionAsync(draft.Id));
        Assert.Equal(Messages.Doc_OnlyInvoicesCorrectable, Books.Message(notYet));

        // CreateCorrectionAsync cancels the original by issuing a numbered cancellation document
        // and returns a new draft that points back through CorrectionOfId.
        var correction = await books.Documents.CreateCorrectionAsync(invoice.Id);
        Assert.Equal(invoice.Id, correction.CorrectionOfId);
        var original = (await books.Documents.GetAsync(invoice.Id))!;
        Assert.Equal(DocumentStatus.Cancelled, original.Status);
        var cancellation = (await books.Documents.GetAsync(original.CancelledById!.Value))!;
        // The cancellation mirrors the invoice with the opposite sign: 119 € gross becomes -119 €.
        Assert.Equal((DocumentType.Cancellation, -119m), (cancellation.Type, cancellation.GrossTotal));
        Assert.NotNull(cancellation.Number);
        var xml = await File.ReadAllTextAsync(books.Documents.XmlPath(cancellation)!);
        // The street in the XML comes from the invoice as finalised; the customer's new street
        // must not appear.
        Assert.Contains("Weg 1", xml);
        Assert.DoesNotContain("Neue Allee 99", xml);

        // The correction draft starts from the original lines; lowering the price to 90 € and
        // saving is allowed because it is still a draft.
        correction.Lines[0].UnitPrice = 90m;
        await books.Documents.SaveDraftAsync(correction);
        correction = await books.Documents.FinalizeAsync(correction.Id);
        Assert.Equal(90m, correction.NetTotal);
        // Today's net revenue sets the original against its cancellation: 100 € − 100 € + 90 € =
        // 90 €; the unfinalised 5 € draft does not count.
        Assert.Equal(90m, await books.Documents.NetRevenueAsync(Books.Today, Books.Today));
        // The original is already cancelled, so a second correction is refused.
        var again = await Assert.ThrowsAsync<DomainValidationException>(() => books.Documents.CreateCorrectionAsync(invoice.Id));
        Assert.Equal(Messages.Doc_AlreadyCancelled, Books.Message(again));
    }

    [Fact]
    public async Task Kleinunternehmer_reminder_and_cancellation_after_unticking_are_finalised()
    {
        using var books = await Books.CreateAsync();
        var companies = books.Folder.Get<CompanyProfileService>();
        var company = await companies.GetAsync();
        (company.IsKleinunternehmer, company.KleinunternehmerSince) = (true, new DateOnly(2020, 1, 1));
        await companies.SaveAsync(company);
        var invoice = await books.InvoiceAsync(100m);
        Assert.Equal(TaxCase.Kleinunternehmer, invoice.TaxCase);
        // A reminder on the small-business invoice, built with default dunning settings, must
        // still finalise and get a number.
        var reminder = await books.Documents.CreateReminderAsync(invoice.Id, new DunningSettings());
        Assert.NotNull((await books.Documents.FinalizeAsync(reminder.Id)).Number);

        // The limit passed: § 19 unticked; the § 19 invoice is still cancelled under § 19.
        company.IsKleinunternehmer = false;
        await companies.SaveAsync(company);
        await books.Documents.CreateCorrectionAsync(invoice.Id);
        // The cancellation is reached through CancelledById on the reloaded invoice.
        var cancellation = (await books.Documents.GetAsync((await books.Documents.GetAsync(invoice.Id))!.CancelledById!.Value))!;
        Assert.Equal(TaxCase.Kleinunternehmer, cancellation.TaxCase);
    }

    [Fact]
    public async Task Final_invoice_after_a_cumulative_progress_invoice_counts_labour_once_and_its_cancellation_is_no_correction()
    {
        using var books = await Books.CreateAsync();
        var order = await books.DraftAsync(DocumentType.OrderConfirmation, null, ("Dach", 1, 1000m, LineKind.Normal));
        // Showing labour costs needs each line's labour share; here the whole 1,000 € net is
        // labour, with unit code LS.
        order.ShowLaborCosts35a = true;
        order.Lines[0].UnitCode = "LS";
        order.Lines[0].LaborAmountNet = 1000m;
        order = await books.Documents.FinalizeAsync((await books.Documents.SaveDraftAsync(order)).Id);
        // A plain progress invoice for 30 % (300 € net) is finalised first.
        await books.Documents.FinalizeAsync((await books.Documents.CreateProgressInvoiceAsync(order.Id, 30m, null)).Id);
        // The cumulative one at 60 % states the total billed so far, so it takes the place of the
        // earlier 30 % instead of adding to it.
        var cumulative = await books.Documents.FinalizeAsync((await books.Documents.CreateProgressInvoiceAsync(order.Id, 60m, null, cumulative: true)).Id);
        var final = await books.Documents.FinalizeAsync((await books.Documents.CreateFinalInvoiceAsync(order.Id)).Id);
        var text = App.Tests.Documents.DocumentRendererTests.Text(await File.ReadAllBytesAsync(books.Documents.PdfPath(final)!));
        // Labour is counted once: the cumulative 60 % stands for 600 € net, 714 € gross, already
        // billed, and the remaining 400 € net is 476 € gross; 714 € + 476 € = 1,190 €, the whole
        // labour share, which counting the 30 % invoice as well would exceed.
        Assert.Contains("Davon wurden 714,00 € bereits mit Abschlagsrechnungen berechnet; auf diese Rechnung entfallen 476,00 €", text);

        // The cancelled final invoice's cancellation copies its deductions but corrects nothing.
        await books.Documents.CancelAsync(final.Id);
        // The cumulative progress invoice can still get a correction of its own, so cancelling the
        // final invoice left the invoices it deducted uncancelled.
        Assert.Equal(cumulative.Id, (await books.Documents.CreateCorrectionAsync(cumulative.Id)).CorrectionOfId);
    }

    [Fact]
    public async Task Progress_partial_and_final_invoice_against_an_order()
    {
        using var books = await Books.CreateAsync();
        // 10 units at 100 € make a 1,000 € net order.
        var order = await books.DraftAsync(DocumentType.OrderConfirmation, null, ("Dach", 10, 100m, LineKind.Normal));
        order = await books.Documents.FinalizeAsync(order.Id);
        Assert.StartsWith("AB-", order.Number);

        // Progress invoices take a percentage or an amount; 30 % of 1,000 € is 300 € net.
        var progress = await books.Documents.CreateProgressInvoiceAsync(order.Id, 30m, null);
        Assert.Equal(300m, progress.NetTotal);
        await books.Documents.FinalizeAsync(progress.Id);
        // 800 € on top of the 300 € billed would reach 1,100 €, past the 1,000 € order; the
        // message quotes the order total.
        var exceeds = await Assert.ThrowsAsync<DomainValidationException>(() => books.Documents.CreateProgressInvoiceAsync(order.Id, null, 800m));
        // The expected amount is formatted under the current culture, so the check does not depend
        // on the culture the tests run under.
        Assert.Contains(1000m.ToString("#,##0.00 €", CultureInfo.CurrentCulture), Books.Message(exceeds));

        // A partial invoice bills quantities per order line: 2 of the 10 units at 100 € give 200 €
        // net.
        var partial = await books.Documents.CreatePartialInvoiceAsync(order.Id, new Dictionary<Guid, decimal> { [order.Lines[0].Id] = 2m });
        Assert.Equal(200m, partial.NetTotal);
        await books.Documents.FinalizeAsync(partial.Id);
        var (state, invoices) = await books.Documents.GetBillingStateAsync(order.Id);
        // Billed net adds both kinds, 300 € + 200 € = 500 €, while the per-position quantity
        // counts only the partial invoice's 2 units.
        Assert.Equal(500m, state.BilledNet);
        Assert.Equal(2m, Assert.Single(state.Positions).Billed);
        Assert.Equal(2, invoices.Count);

        var final = await books.Documents.CreateFinalInvoiceAsync(order.Id);
        Assert.Equal(InvoiceKind.Final, final.Kind);
        // The final invoice deducts both finalised earlier invoices, 500 € net in all.
        Assert.Equal(500m, final.Deductions.Sum(d => d.Net));
        await books.Documents.FinalizeAsync(final.Id);
        Assert.True((await books.Documents.GetBillingStateAsync(order.Id)).State.HasFinal);
        // Once a final invoice exists, the order takes no further progress invoices.
        var closed = await Assert.ThrowsAsync<DomainValidationException>(() => books.Documents.CreateProgressInvoiceAsync(order.Id, 10m, null));
        Assert.Equal(Messages.Final_AlreadyExists, Books.Message(closed));
    }
}
