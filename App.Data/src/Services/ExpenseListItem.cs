using App.Core.Domain;

namespace App.Data.Services;

/// <summary>
/// One expense (purchase invoice) as the Buys work surface lists it — the received
/// counterpart of <see cref="InvoiceListItem"/>.
/// </summary>
public sealed record ExpenseListItem(
    Guid Id,
    DateOnly Date,
    string Supplier,
    string DocumentNumber,
    string Category,
    decimal Net,
    decimal Tax,
    decimal Gross,
    DateOnly? PaidOn,
    bool HasFile,
    bool FromEInvoice,
    bool IsLocked);
