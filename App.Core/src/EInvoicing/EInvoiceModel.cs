using App.Core.Calculation;
using App.Core.Domain;

namespace App.Core.EInvoicing;

/// <summary>
/// Everything the e-invoice body needs — the document, its totals, the issuer, the
/// buyer, and optionally the number and date of a referenced earlier invoice.
/// Plain data.
/// </summary>
public sealed record EInvoiceModel(
    Document Document,
    DocumentTotals Totals,
    CompanyProfile Company,
    Customer Customer,
    // The corrected invoice of a credit note.
    string? PredecessorNumber = null,
    DateOnly? PredecessorDate = null,
    // The replaced invoice; null for every other invoice.
    string? ReplacesNumber = null,
    DateOnly? ReplacesDate = null);
