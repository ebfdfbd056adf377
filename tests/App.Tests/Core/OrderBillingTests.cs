/*
 * Checks that a partial invoice bills chosen quantities of an order confirmation, and that
 * OrderBilling sums what has been billed and what is still open across the related invoices.
 */
using App.Core.Billing;
using App.Core.Documents;
using App.Core.Domain;
using static App.Tests.Core.Make;

namespace App.Tests.Core;

public class OrderBillingTests
{
    [Fact]
    public void Partial_invoices_bill_quantities_and_the_rest_stays_open()
    {
        var a = Line(1, 10, 10m);
        var b = Line(3, 4, 25m);
        var order = Finalized(Doc(DocumentType.OrderConfirmation, Line(2, 0, 0, kind: LineKind.Title), a, b,
            Line(4, 0, 0, kind: LineKind.Text)));
        var today = new DateOnly(2026, 4, 1);

        // The dictionary maps an order line Id to the quantity to bill. Only the listed line is
        // copied, with its position kept; title and text lines are left out.
        var partial = DocumentFactory.CreatePartialInvoice(order, today, new Dictionary<Guid, decimal> { [a.Id] = 4m });
        Assert.Equal(InvoiceKind.Partial, partial.Kind);
        Assert.Equal([(1, 4m)], partial.Lines.Select(l => (l.Position, l.Quantity)));
        Finalized(partial);

        var draft = DocumentFactory.CreatePartialInvoice(order, today, new Dictionary<Guid, decimal> { [b.Id] = 4m });
        var cancelled = Finalized(DocumentFactory.CreatePartialInvoice(order, today, new Dictionary<Guid, decimal> { [b.Id] = 4m }));
        cancelled.Status = DocumentStatus.Cancelled;

        // Only the finalized, uncancelled partial counts as billed. The draft sets HasDrafts and
        // the cancelled one is ignored. Order net is 10×10 + 4×25 = 200, billed is 4×10 = 40, open
        // is 160, and 40/200 gives 20 %.
        var state = OrderBilling.Of(order, [partial, draft, cancelled]);

        Assert.Equal([(10m, 4m, 6m), (4m, 0m, 4m)], state.Positions.Select(p => (p.Ordered, p.Billed, p.Remaining)));
        Assert.Equal((200m, 40m, 160m, 20.0m), (state.OrderNet, state.BilledNet, state.OpenNet, state.BilledPercent));
        Assert.True(state.HasDrafts);
        Assert.False(state.HasFinal);
    }
}
