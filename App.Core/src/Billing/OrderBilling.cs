/*
 * Works out how far an order has been billed from its invoices. It ignores cancelled invoices and
 * sums, per order line, the quantities on finalized partial invoices. It then compares the order's
 * net total with the net of all finalized invoices.
 */
using App.Core.Calculation;
using App.Core.Domain;

namespace App.Core.Billing;

/// <summary>
/// Erkennt Teilrechnungen und rechnet nur die noch offenen Positionen ab.
/// </summary>
public static class OrderBilling
{
    public static OrderBillingState Of(
        Document order, IEnumerable<Document> invoices)
    {
        // An invoice is dropped if its status is Cancelled or if it has a CancelledById.
        var own = invoices
            .Where(i => i.Status != DocumentStatus.Cancelled
                        && i.CancelledById is null)
            .ToList();

        var finalized = own.Where(i => i.IsFinalized).ToList();

        // Bereits berechnete Mengen je Auftragsposition
        var billedByLine = finalized
            .Where(i => i.Kind == InvoiceKind.Partial)
            .SelectMany(i => i.Lines)
            .Where(l => l.SourceLineId is not null
                        && l.Kind == LineKind.Normal)
            .GroupBy(l => l.SourceLineId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

        // Text and Title lines are excluded. For example, a line of quantity 10 that appears on
        // partials with 4 and 3 gets billed 7, and a line never billed gets 0.
        var positions = order.Lines
            .Where(l => l.Kind is LineKind.Normal or LineKind.Optional
                                   or LineKind.Alternative)
            .OrderBy(l => l.Position)
            .Select(l => new BilledPosition(l,
                billedByLine.GetValueOrDefault(l.Id)))
            .ToList();

        var orderNet = DocumentCalculator.Calculate(order).Net;
        // Sums finalized invoices of every kind, not only partial ones.
        var billed = finalized.Sum(i => i.NetTotal);

        return new OrderBillingState(
            orderNet, billed, positions,
            finalized.Any(i => i.Kind == InvoiceKind.Final),
            own.Any(i => !i.IsFinalized));
    }
}
