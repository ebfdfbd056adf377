using App.Core.Domain;

namespace App.Core.Bookkeeping;

/// <summary>The records of one export period.</summary>
public sealed record AuditExportData(
    DateOnly From,
    DateOnly To,
    CompanyProfile Company,
    IReadOnlyList<MonthInvoice> Invoices,
    IReadOnlyList<MonthExpense> Expenses,
    IReadOnlyList<MonthPayment> Payments,
    IReadOnlyDictionary<Guid, string> DocumentNumbers);
