using App.Core.Domain;

namespace App.Core.Reports;

/// <summary>
/// Ein Beleg so, wie das Kundenkonto ihn anzeigt.
/// </summary>
/// <param name="DaysToPay">
/// Zahlungsdauer in Tagen, sofern sie bekannt ist.
/// </param>
/// <param name="Kind">
/// Rechnung oder Teilrechnung für den Tabellenkopf.
/// </param>
public sealed record CustomerDocument(
    Guid Id,
    DocumentType Type,
    InvoiceKind Kind,
    DocumentStatus Status,
    bool IsFinalized,
    string Number,
    DateOnly Date,
    string Subject,
    decimal Net,
    decimal Gross,
    decimal Open,
    bool IsOverdue,
    int? DaysToPay,
    Guid RevisionGroup,
    int Revision);
