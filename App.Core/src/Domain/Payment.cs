/*
 * Records a payment against a document, optionally linked to a bank booking.
 */
using System;

namespace App.Core.Domain;

public sealed class Payment : Entity
{
    public Guid DocumentId { get; set; }
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal CashDiscount { get; set; }

    /// <summary>Einbehaltene Bauabzugsteuer — durch den Auftraggeber (§ 48 ff. EStG).</summary>
    public decimal RetainedConstructionTax { get; set; }

    public string? Note { get; set; }
    public Guid? BankBookingId { get; set; }

    /// <summary>
    /// Counts cash discount and retained tax as paid, e.g. 950 paid plus 50 discount settles 1000.
    /// </summary>
    public decimal Settled => Amount + CashDiscount + RetainedConstructionTax;
}
