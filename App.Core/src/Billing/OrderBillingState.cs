/*
 * Records how far invoices already cover an order, both per line and as net totals. Remaining
 * quantities and the open net amount are derived as ordered minus billed.
 */
using App.Core.Domain;

namespace App.Core.Billing;

public sealed record BilledPosition(DocumentLine OrderLine, decimal Billed)
{
    public decimal Ordered => OrderLine.Quantity;
    public decimal Remaining => Ordered - Billed;
    /// <summary>
    /// Overbilled lines, where Remaining is negative, also count as complete.
    /// </summary>
    public bool IsComplete => Remaining <= 0;
}

/// <summary>
/// Wieviel einer Bestellung (Netto) durch Rechnungen bereits abgedeckt ist.
/// </summary>
public sealed record OrderBillingState(
    decimal OrderNet,
    decimal BilledNet,
    IReadOnlyList<BilledPosition> Positions,
    bool HasFinal,
    bool HasDrafts)
{
    public decimal OpenNet => OrderNet - BilledNet;
    /// <summary>
    /// An order net of zero yields 0 instead of dividing by zero; for example 250 billed of 1000
    /// gives 25.0.
    /// </summary>
    public decimal BilledPercent => OrderNet == 0
        ? 0
        : Math.Round(BilledNet / OrderNet * 100, 1, MidpointRounding.AwayFromZero);
}
