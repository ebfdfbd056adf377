/*
 * Models a booked expense whose net and tax totals are summed from per-VAT-rate amount lines,
 * beside a separately stored gross and optional payment, file and closing links.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Core.Domain;

public sealed class Expense : Entity
{
    public string? DocumentNumber { get; set; }
    public DateOnly Date { get; set; }
    public DateOnly? ServiceDate { get; set; }
    public string Supplier { get; set; } = "";
    public Guid? CategoryId { get; set; }
    public decimal Gross { get; set; }
    public List<ExpenseAmount> Amounts { get; set; } = new();

    /// <summary>
    /// Totals are recomputed on every read; an empty Amounts list gives zero, and neither total is
    /// checked against Gross.
    /// </summary>
    public decimal NetTotal => Amounts.Sum(a => a.Net);
    public decimal TaxTotal => Amounts.Sum(a => a.Tax);

    public DateOnly? PaidOn { get; set; }
    public PaymentMethod? PaymentMethod { get; set; }

    public string? FileName { get; set; }
    public string? OriginalFileName { get; set; }
    public string? FileSha256 { get; set; }

    public bool FromEInvoice { get; set; }
    public string? Note { get; set; }

    public Guid? ProjectId { get; set; }
    public Guid? MonthClosingId { get; set; }

    /// <summary>
    /// Builds a duplicate-check key, e.g. "Müller GmbH" and "re-12/3" give "MÜLLERGMBH|RE123".
    /// </summary>
    public static string DuplicateKey(string supplier, string number) =>
        Normalize(supplier) + "|" + Normalize(number);

    /// <summary>
    /// Null counts as empty; everything except letters and digits is dropped before upper-casing.
    /// </summary>
    private static string Normalize(string value) =>
        new string(((value ?? "").Where(char.IsLetterOrDigit).ToArray())).ToUpperInvariant();
}

public sealed class ExpenseAmount
{
    public decimal VatRate { get; set; }
    public decimal Net { get; set; }
    public decimal Tax { get; set; }
    public decimal Gross => Net + Tax;
}
