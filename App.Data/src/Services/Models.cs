using App.Core.Domain;
using App.Core.Payments;
using App.Core.Resources;

namespace App.Data.Services;

/// <summary>Lightweight row for the document list view.</summary>
public sealed record DocumentListItem(
    Guid Id, DocumentType Type, InvoiceKind Kind, DocumentStatus Status,
    string? Number, DateOnly Date, DateOnly DueDate, DateOnly? ValidUntil,
    string CustomerName, string? Subject, decimal GrossTotal);

/// <summary>An invoice together with its computed payment state.</summary>
public sealed record ProjectInvoice(Document Invoice, PaymentState State);

/// <summary>Per-customer file summary.</summary>
public sealed record CustomerFileSummary(int Documents, int Offers, int Invoices,
    decimal OpenGross, decimal NetRevenueThisYear);

/// <summary>
/// Thrown when the Kleinunternehmer revenue limit would be exceeded.
/// </summary>
public sealed class KleinunternehmerLimitExceededException : Exception
{
    /// <summary>
    /// Takes no arguments; the message always comes from the Messages resource entry
    /// Doc_KleinunternehmerExceeded, so the text shown follows the current resource culture and
    /// callers cannot add the amount or limit involved.
    /// </summary>
    public KleinunternehmerLimitExceededException()
        : base(Messages.Doc_KleinunternehmerExceeded) { }
}
