/*
 * Tests DocumentFactory, which builds documents from a company, a customer or a predecessor. It
 * covers new drafts with a default tax case and terms, invoices derived from offers, corrections
 * and cancellations of finalized invoices, copies, progress and final invoices against an order,
 * and reminders priced from a payment state and a dunning level. Derived documents point back
 * through PredecessorId or CorrectionOfId. Sources that are not finalized, or a target type that
 * cannot be derived, raise ArgumentException.
 */
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Payments;
using static App.Tests.Core.Make;

namespace App.Tests.Core;

public class DocumentFactoryTests
{
    private static readonly DateOnly Today = new(2026, 4, 1);

    [Theory]
    [InlineData(false, CustomerType.Private, "DE", TaxCase.Standard)]
    [InlineData(false, CustomerType.Business, "AT", TaxCase.ReverseCharge)]
    [InlineData(false, CustomerType.Business, "DE", TaxCase.Standard)]
    [InlineData(true, CustomerType.Business, "AT", TaxCase.Kleinunternehmer)]
    [InlineData(false, CustomerType.Business, "DE", TaxCase.ReverseCharge, true)]
    [InlineData(false, CustomerType.Private, "DE", TaxCase.Standard, true)]
    public void New_draft_takes_defaults_from_company_and_customer(bool smallBusiness, CustomerType type, string country, TaxCase expected, bool contractor = false)
    {
        var company = Company();
        company.IsKleinunternehmer = smallBusiness;
        var customer = Customer(type);
        customer.VatId = "ATU12345678";
        customer.BillingAddress.CountryCode = country;
        customer.PaymentTermDays = 30;
        customer.IsConstructionContractor = contractor;

        // A foreign business customer with a VAT id gets reverse charge, but a small-business
        // company overrides it. A domestic business customer gets reverse charge only when flagged
        // as a construction contractor. ValidUntil is today plus the customer's term, the labour
        // display is on only for private customers, and without a customer the term is 14 days.
        var offer = DocumentFactory.NewDraft(DocumentType.Offer, company, customer, Today);

        Assert.Equal(expected, offer.TaxCase);
        Assert.Equal(30, offer.PaymentTermDays);
        Assert.Equal(Today.AddDays(30), offer.ValidUntil);
        Assert.Equal(type == CustomerType.Private, offer.ShowLaborCosts35a);
        Assert.Equal(14, DocumentFactory.NewDraft(DocumentType.Invoice, company, null, Today).PaymentTermDays);
    }

    [Fact]
    public void Invoice_from_offer_takes_normal_lines_and_only_accepted_options()
    {
        var accepted = Line(3, 1, 40m, kind: LineKind.Optional);
        var offer = Doc(DocumentType.Offer,
            Line(1, 0, 0, kind: LineKind.Title), Line(2, 1, 100m), accepted, Line(4, 1, 60m, kind: LineKind.Alternative));

        // The title and normal lines are kept and the alternative is dropped. The accepted option
        // becomes a normal line linked back through SourceLineId, so the net is 100 + 40.
        var invoice = DocumentFactory.DeriveFrom(offer, DocumentType.Invoice, Today, [accepted.Id]);

        Assert.Equal(offer.Id, invoice.PredecessorId);
        Assert.Equal(Today, invoice.ServiceDate);
        Assert.Equal([1, 2, 3], invoice.Lines.Select(l => l.Position));
        Assert.Equal(LineKind.Normal, invoice.Lines[2].Kind);
        Assert.Equal(accepted.Id, invoice.Lines[2].SourceLineId);
        Assert.Equal(140m, invoice.NetTotal);
        Assert.Throws<ArgumentException>(() => DocumentFactory.DeriveFrom(offer, DocumentType.Cancellation, Today));
    }

    [Fact]
    public void Correction_and_cancellation_need_a_finalized_invoice()
    {
        var invoice = Doc(DocumentType.Invoice, Line(1, 10, 100m));
        invoice.Deductions.Add(new DocumentDeduction { Number = "RE-0000", VatRate = 19, Net = 300m, Tax = 57m });
        invoice.CashDiscountPercent = 2;
        Assert.Throws<ArgumentException>(() => DocumentFactory.CreateCorrection(invoice, Today));
        Assert.Throws<ArgumentException>(() => DocumentFactory.CreateCancellation(invoice, Today));
        Finalized(invoice);

        // The correction takes over the finalized invoice and its deduction, so its totals are
        // already 1000 − 300 net. The cancellation negates the quantities, which flips the totals,
        // and clears the payment term and the cash discount.
        var correction = DocumentFactory.CreateCorrection(invoice, Today);
        Assert.Equal(invoice.Id, correction.CorrectionOfId);
        Assert.Equal((700m, 833m), (correction.NetTotal, correction.GrossTotal));
        Assert.Equal("RE-0000", Assert.Single(correction.Deductions).Number);

        var cancellation = DocumentFactory.CreateCancellation(invoice, Today);
        Assert.Equal((DocumentType.Cancellation, invoice.Id), (cancellation.Type, cancellation.PredecessorId));
        Assert.Equal(-10m, cancellation.Lines[0].Quantity);
        Assert.Equal((-700m, -833m), (cancellation.NetTotal, cancellation.GrossTotal));
        Assert.Equal((0, (decimal?)null), (cancellation.PaymentTermDays, cancellation.CashDiscountPercent));

        // A copy of the cancellation is a plain invoice with positive quantities again.
        var copy = DocumentFactory.Copy(cancellation, Today);
        Assert.Equal((DocumentType.Invoice, 10m), (copy.Type, copy.Lines[0].Quantity));
    }

    [Fact]
    public void Progress_invoice_splits_the_amount_by_rate_and_final_invoice_deducts_it()
    {
        var order = Finalized(Doc(DocumentType.OrderConfirmation, Line(1, 1, 200m), Line(2, 1, 100m, vat: 7)));
        order.Number = "AB-0001";

        // The tax is 12.67 + 2.33, which gives a gross of 115.00. Passing 10 besides 100 is
        // rejected, and a final invoice is refused while the progress invoice is not yet
        // finalized.
        var progress = DocumentFactory.CreateProgressInvoice(order, 1, null, 100m, Today, "psch");

        // 100 over 200 : 100 gives 66.67 and the rest, 33.33.
        Assert.Equal([(66.67m, 19m), (33.33m, 7m)], progress.Lines.Select(l => (l.UnitPrice, l.VatRate)));
        Assert.Equal((InvoiceKind.Progress, 100m, 115.00m), (progress.Kind, progress.NetTotal, progress.GrossTotal));
        Assert.Throws<ArgumentException>(() => DocumentFactory.CreateProgressInvoice(order, 1, 10m, 100m, Today, "psch"));
        Assert.Throws<ArgumentException>(() => DocumentFactory.CreateFinalInvoice(order, [progress], Today));

        Finalized(progress);
        var final = DocumentFactory.CreateFinalInvoice(order, [progress], Today);

        Assert.Equal(InvoiceKind.Final, final.Kind);
        // The finalized progress invoice is deducted per rate with its net and tax, 66.67/12.67
        // and 33.33/2.33.
        Assert.Equal([(19m, 66.67m, 12.67m), (7m, 33.33m, 2.33m)], final.Deductions.Select(d => (d.VatRate, d.Net, d.Tax)));
        // Whole order 300 net / 345 gross, less the 100 / 115 already invoiced.
        Assert.Equal((200m, 30m, 230m), (final.NetTotal, final.TaxTotal, final.GrossTotal));
    }

    [Fact]
    public void Reminder_lists_the_open_amount_and_the_charges_of_its_level()
    {
        var invoice = Finalized(Doc(DocumentType.Invoice, Line(1, 1, 100m)));
        var state = new PaymentState(119m, 19m, 0, 0, invoice.DueDate, null);
        var level = new DunningLevel(1, "1. Mahnung", 14, 5m, 7);

        // 19 of the 119 are paid, so the first line asks for the open 100, and its long text
        // quotes 119,00 €. The level fee of 5 and two of the charges follow untaxed, for 146.23.
        // The level's number and day count become Sequence and PaymentTermDays.
        var reminder = DocumentFactory.CreateReminder(invoice, state, level, Today,
            new ReminderCharges(1.23m, 6.27m, 10, 40m), "psch");

        Assert.Equal((DocumentType.Reminder, 1, 7, invoice.Id),
            (reminder.Type, reminder.Sequence, reminder.PaymentTermDays, reminder.PredecessorId));
        Assert.Equal([100m, 5m, 1.23m, 40m], reminder.Lines.Select(l => l.UnitPrice));
        Assert.Equal((146.23m, 0m), (reminder.GrossTotal, reminder.TaxTotal));
        Assert.Contains("RE-0001", reminder.Lines[0].ShortText);
        Assert.Contains("15.03.2026", reminder.Lines[0].ShortText);
        Assert.Contains("119,00 €", reminder.Lines[0].LongText);

        // When nothing is paid and there is no fee or charge, the reminder is a single line for
        // the full 119 with no long text.
        var unpaid = DocumentFactory.CreateReminder(invoice, state with { Paid = 0 }, level with { Fee = 0 }, Today, ReminderCharges.None, "psch");
        Assert.Equal(119m, Assert.Single(unpaid.Lines).UnitPrice);
        Assert.Null(unpaid.Lines[0].LongText);
    }
}
