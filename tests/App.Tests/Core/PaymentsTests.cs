/*
 * Covers OpenItems, which derives an invoice's payment state and status and decides whether it can
 * take payments, and BankMatching, which assigns bank transactions to open invoices. Each match
 * carries a confidence level and parts with an amount and a cash discount.
 */
using App.Core.Domain;
using App.Core.Payments;
using static App.Tests.Core.Make;

namespace App.Tests.Core;

public class PaymentsTests
{
    private static readonly DateOnly March5 = new(2026, 3, 5);

    /// <summary>
    /// Every open invoice is dated 1 March 2026. The trailing 10 and 2m are the Skonto period in
    /// days and the percentage that the discount cases below depend on.
    /// </summary>
    private static OpenInvoice Open(string number, decimal open, string customer = "Meier Bau GmbH", decimal? gross = null) =>
        new(Guid.NewGuid(), number, new DateOnly(2026, 3, 1), gross ?? open, open, customer, 10, 2m);

    /// <summary>
    /// Transactions default to 5 March with no counterparty.
    /// </summary>
    private static BankTransaction Tx(decimal amount, string purpose, string counterparty = "", DateOnly? day = null) =>
        new(day ?? March5, amount, counterparty, "", purpose, "");

    [Fact]
    public void Payments_settle_an_invoice_and_set_its_status()
    {
        var invoice = Finalized(Doc(DocumentType.Invoice, Line(1, 1, 1000m)));
        invoice.GrossTotal = 1000m;
        var other = new Payment { DocumentId = Guid.NewGuid(), Amount = 999m };
        var part = new Payment { DocumentId = invoice.Id, Amount = 500m, Date = March5 };

        // Only payments with this DocumentId count, so the 999 paid to another document is
        // ignored. An open 500 means PartiallyPaid. The invoice is not overdue on the due date
        // itself and is 2 days overdue two days later.
        var partial = OpenItems.StateOf(invoice, [part, other]);
        Assert.Equal((500m, 500m, March5), (partial.Settled, partial.Open, partial.LastPaymentDate));
        Assert.Equal(DocumentStatus.PartiallyPaid, OpenItems.StatusAfterPayments(invoice, partial));
        Assert.False(partial.IsOverdue(invoice.DueDate));
        Assert.Equal(2, partial.DaysOverdue(invoice.DueDate.AddDays(2)));

        // 950 paid + 20 Skonto + 30 retained tax settles 1000.
        var paid = OpenItems.StateOf(invoice,
            [new Payment { DocumentId = invoice.Id, Amount = 950m, CashDiscount = 20m, RetainedConstructionTax = 30m }]);
        Assert.True(paid.IsPaid);
        Assert.Equal(DocumentStatus.Paid, OpenItems.StatusAfterPayments(invoice, paid));

        // Without payments the status is Finalized, or Sent once SentAt is set.
        var none = OpenItems.StateOf(invoice, []);
        Assert.Equal(DocumentStatus.Finalized, OpenItems.StatusAfterPayments(invoice, none));
        invoice.SentAt = DateTime.UtcNow;
        Assert.Equal(DocumentStatus.Sent, OpenItems.StatusAfterPayments(invoice, none));
    }

    [Fact]
    public void Only_finalized_uncancelled_invoices_take_payments()
    {
        // Payments need a finalized invoice with no CancelledById. A finalized offer is refused.
        var invoice = Doc(DocumentType.Invoice, Line(1, 1, 1m));
        Assert.False(OpenItems.CanBePaid(invoice));
        Finalized(invoice);
        Assert.True(OpenItems.CanBePaid(invoice));
        invoice.CancelledById = Guid.NewGuid();
        Assert.False(OpenItems.CanBePaid(invoice));
        Assert.False(OpenItems.CanBePaid(Finalized(Doc(DocumentType.Offer))));
    }

    [Theory]
    [InlineData(119, "2026-03-05", MatchConfidence.Sure, 0)]       // exact amount
    [InlineData(1000, "2026-03-05", MatchConfidence.Sure, 0)]
    [InlineData(980, "2026-03-05", MatchConfidence.Sure, 20)]      // less 2 % Skonto within 10 days
    [InlineData(980, "2026-03-20", MatchConfidence.Likely, 0)]     // Skonto period over: partial payment
    public void Invoice_number_in_the_purpose_matches(decimal amount, string day, MatchConfidence confidence, decimal discount)
    {
        // "re 2026 0001" matches "RE-2026/0001" regardless of case and separators. On 5 March,
        // within 10 days of 1 March, 980 plus 2 % of 1000 (20) settles 1000, so the match is Sure
        // with a 20 discount. On 20 March the same 980 is only a Likely partial payment with no
        // discount.
        var invoice = Open("RE-2026/0001", amount == 119 ? 119m : 1000m);

        var match = BankMatching.Match(Tx(amount, "Rechnung re 2026 0001, danke", day: DateOnly.Parse(day)), [invoice, Open("RE-2026/0002", 5m)]);

        Assert.Equal(confidence, match.Confidence);
        var part = Assert.Single(match.Parts);
        Assert.Equal((invoice, amount, discount), (part.Invoice, part.Amount, part.CashDiscount));
    }

    [Fact]
    public void Without_a_number_the_amount_and_the_name_decide()
    {
        var mueller = Open("RE517", 200m, "Müller Haustechnik");
        var berg = Open("RE518", 200m, "Berg GmbH");

        // "RE517" inside "RE5171" is no number match; the amount fits both, the name one.
        var byName = BankMatching.Match(Tx(200m, "RE5171", "MUELLER H."), [mueller, berg]);
        // "MUELLER H." matches "Müller Haustechnik". An amount that fits one invoice with an
        // unknown name gives Possible, fits of two with no name give no parts, and a negative
        // amount never matches.
        Assert.Equal((MatchConfidence.Likely, mueller), (byName.Confidence, byName.Parts.Single().Invoice));

        Assert.Equal(MatchConfidence.Possible, BankMatching.Match(Tx(200m, "Zahlung", "X"), [berg]).Confidence);
        Assert.Empty(BankMatching.Match(Tx(200m, "Zahlung", "X"), [mueller, berg]).Parts);
        Assert.Equal(MatchConfidence.None, BankMatching.Match(Tx(-200m, "RE517"), [mueller]).Confidence);
    }

    [Fact]
    public void Shared_number_splits_oldest_first_and_later_bookings_see_what_is_left()
    {
        var older = Open("RE-9", 100m) with { Date = new DateOnly(2026, 2, 1) };
        var newer = Open("RE-9", 30m);
        // Matching goes oldest first: the older invoice takes its full 100 and the remaining 50
        // goes to the newer one even though only 30 is open there. The split is Likely, not Sure.
        var split = BankMatching.Match(Tx(150m, "RE-9"), [newer, older]);
        Assert.Equal([(older, 100m), (newer, 50m)], split.Parts.Select(p => (p.Invoice, p.Amount)));
        Assert.Equal(MatchConfidence.Likely, split.Confidence);

        // Two numbers listed side by side are both named, although their digits meet once the
        // separators are dropped.
        var first = Open("1001", 100m);
        var second = Open("1002", 50m);
        var listed = BankMatching.Match(Tx(150m, "Rechnungen 1001, 1002"), [second, first]);
        Assert.Equal([(first, 100m), (second, 50m)], listed.Parts.Select(p => (p.Invoice, p.Amount)));

        var invoice = Open("RE-10", 100m, gross: 100m);
        // Transactions are matched in list order, and each sees what earlier ones left open. 40 is
        // a Likely partial, then 60 settles the remaining 60 exactly and is Sure, and the last 10
        // finds nothing open and gives None despite the number.
        var all = BankMatching.MatchAll(
            [Tx(40m, "RE-10", day: March5.AddDays(1)), Tx(60m, "RE-10"), Tx(10m, "RE-10", day: March5.AddDays(2))],
            [invoice]);
        Assert.Equal([MatchConfidence.Likely, MatchConfidence.Sure, MatchConfidence.None], all.Select(m => m.Confidence));
    }
}
