using App.Core.Domain;

namespace App.Core.Payments;

/// <summary>
/// What an invoice owes, after the payments entered against it — the numbers behind the open-item
/// list and the document's status.
/// </summary>
/// <param name="Gross">Gross total of the invoice.</param>
/// <param name="Paid">Money actually received against it.</param>
/// <param name="CashDiscount">Skonto granted and taken.</param>
/// <param name="RetainedConstructionTax">§48b retentions — not received, but settled.</param>
/// <param name="DueDate">When the invoice is due.</param>
/// <param name="LastPaymentDate">The most recent booking against the invoice, if there is one.</param>
public sealed record PaymentState(
    decimal Gross, decimal Paid, decimal CashDiscount, decimal RetainedConstructionTax,
    DateOnly DueDate, DateOnly? LastPaymentDate)
{
    /// <summary>What the invoice has settled — cash, discount or retention.</summary>
    public decimal Settled => Paid + CashDiscount + RetainedConstructionTax;

    /// <summary>What is still owed.</summary>
    public decimal Open => Gross - Settled;

    /// <summary>Fully settled. An invoice with a gross of 0 never counts as paid.</summary>
    public bool IsPaid => Gross > 0 && Open <= 0;

    /// <summary>
    /// Retention or discount alone also counts as partial payment.
    /// </summary>
    public bool IsPartiallyPaid => Settled > 0 && Open > 0;

    /// <summary>More was paid than the invoice amounts to — a credit the books should refund or hold.</summary>
    public bool IsOverpaid => Open < 0;

    /// <summary>
    /// Due today is not overdue yet; overdue starts the day after the due date.
    /// </summary>
    public bool IsOverdue(DateOnly today) => Open > 0 && DueDate < today;

    /// <summary>Days past the due date; zero when the invoice is not overdue.</summary>
    public int DaysOverdue(DateOnly today) => IsOverdue(today) ? today.DayNumber - DueDate.DayNumber : 0;
}

/// <summary>
/// Decides which invoices take payments, what their payments amount to and the status they lead to.
/// </summary>
public static class OpenItems
{
    /// <summary>
    /// An invoice the books will take money against: a finalized, uncancelled one. Drafts have no
    /// number and no ledger lines yet; a cancelled one has been reversed entirely.
    /// </summary>
    public static bool CanBePaid(Document document) =>
        document is { Type: DocumentType.Invoice, IsFinalized: true, CancelledById: null }
        && document.Status != DocumentStatus.Cancelled;

    /// <summary>
    /// Reads what one invoice's payments amount to. <paramref name="payments"/> may carry entries
    /// of any invoice — only the ones booked against <paramref name="invoice"/> count.
    /// </summary>
    public static PaymentState StateOf(Document invoice, IEnumerable<Payment> payments)
    {
        // ToList avoids enumerating the payments source once for each Sum and Max below.
        var mine = payments.Where(p => p.DocumentId == invoice.Id).ToList();
        return new PaymentState(
            Gross: invoice.GrossTotal,
            Paid: mine.Sum(p => p.Amount),
            CashDiscount: mine.Sum(p => p.CashDiscount),
            RetainedConstructionTax: mine.Sum(p => p.RetainedConstructionTax),
            DueDate: invoice.DueDate,
            LastPaymentDate: mine.Count == 0 ? null : mine.Max(p => p.Date));
    }

    /// <summary>
    /// The status an invoice carries once its payments are entered. Drafts and cancelled invoices
    /// are not the payments' business and keep theirs.
    /// </summary>
    public static DocumentStatus StatusAfterPayments(Document invoice, PaymentState state)
    {
        // This check goes by Status only, not by CanBePaid.
        if (invoice.Status is DocumentStatus.Draft or DocumentStatus.Cancelled)
            return invoice.Status;
        // Paid takes precedence, so an overpaid invoice ends up Paid, and a gross-0 invoice falls
        // through to the unpaid statuses.
        if (state.IsPaid) return DocumentStatus.Paid;
        if (state.IsPartiallyPaid) return DocumentStatus.PartiallyPaid;
        // Unpaid: back to Sent if it went out, otherwise it stays Finalized.
        return invoice.SentAt is null ? DocumentStatus.Finalized : DocumentStatus.Sent;
    }
}
