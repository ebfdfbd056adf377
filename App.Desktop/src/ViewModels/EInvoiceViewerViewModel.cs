/*
 * Turns a received electronic invoice into ready-to-display strings and label/value lists for a
 * read-only view. The constructor does all the formatting once, through private helpers for
 * parties, dates, money, tax categories and unit codes, and every property is fixed after that.
 * Conditional rows pass through Optional, which drops null or blank values, so each list holds
 * only rows that have content. Dates and amounts always use the German culture, whatever the
 * machine's culture is.
 */
using App.Core.EInvoicing;
using App.Core.Validation;
using App.Desktop.Resources;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace App.Desktop.ViewModels;

/// <summary>
/// Presentation model for an imported electronic invoice.
///
/// The view shows the invoice itself – both parties, the lines, the tax
/// breakdown, the totals and how to pay – not the source file. Everything
/// arrives here already formatted, so XAML bindings compare simple strings.
/// </summary>
public sealed class EInvoiceViewerViewModel
{
    /// <summary>
    /// A fixed culture keeps the output the same on every machine: Money(1234.5m) gives "1.234,50
    /// €" and dates come out as dd.MM.yyyy.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("de-DE");

    public EInvoiceViewerViewModel(ReceivedInvoice invoice, string fileName)
    {
        Invoice = invoice;
        FileName = fileName;
        Title = string.Format(Strings.EInvoice_Title, invoice.TypeName, invoice.Number);

        Seller = Party(invoice.Seller);
        Buyer = Party(invoice.Buyer);

        var details = new List<LabeledValue>
        {
            new(Strings.EInvoice_Format, invoice.FormatName),
            new(Strings.EInvoice_Type, invoice.TypeName),
            new(Strings.EInvoice_Number, invoice.Number),
        };
        details.AddRange(Optional(Strings.EInvoice_Date, Date(invoice.Date)));
        details.AddRange(Optional(Strings.EInvoice_DeliveryDate, Date(invoice.DeliveryDate)));
        // The period is shown only when both start and end exist. If either one is missing, the
        // value is null and Optional drops the row.
        details.AddRange(Optional(
            Strings.EInvoice_Period,
            invoice.PeriodStart is { } start && invoice.PeriodEnd is { } end
                ? Date(start) + " – " + Date(end)
                : null));
        details.AddRange(Optional(Strings.EInvoice_BuyerReference, invoice.BuyerReference));
        details.AddRange(Optional(
            Strings.EInvoice_PrecedingInvoice,
            invoice.PrecedingInvoices.Count > 0
                ? string.Join(", ", invoice.PrecedingInvoices)
                : null));
        Details = details;

        // A quantity of 2.5 with unit code "HUR" becomes "2,5 Std". When the unit code is null,
        // UnitName returns "", and Trim removes the trailing space. Unit prices keep up to four
        // decimals, so 12.3456 gives "12,3456 €" while 12.5 gives "12,50 €".
        Lines = invoice.Lines.Select(l => new ReceivedLineRow(
            l.Position,
            l.Name,
            string.IsNullOrWhiteSpace(l.Description) ? null : l.Description,
            $"{l.Quantity.ToString("#,##0.####", Culture)} {UnitName(l.UnitCode)}".Trim(),
            Money(l.NetUnitPrice, "#,##0.00##"),
            $"{l.VatRate.ToString("0.##", Culture)} %",
            Money(l.LineTotal))).ToList();

        // Only category "S" rows show the rate and taxable basis through the EInvoice_TaxLine
        // format. Every other category shows its name, followed by " – " and the exemption reason
        // when one is present.
        Taxes = invoice.Taxes.Select(t => new LabeledValue(
            t.Category != "S"
                ? TaxCategoryName(t.Category) + (t.ExemptionReason is not null ? " – " + t.ExemptionReason : "")
                : string.Format(Strings.EInvoice_TaxLine, t.Rate.ToString("0.##", Culture), Money(t.Basis)),
            Money(t.Tax))).ToList();

        // Document-level adjustments only appear when they exist – most invoices
        // have none and an empty row is just noise.
        var totals = new List<LabeledValue>();
        totals.AddRange(Optional(Strings.EInvoice_LineTotal, MoneyOrNull(invoice.LineTotal)));
        totals.AddRange(Optional(
            Strings.EInvoice_Allowances,
            invoice.AllowanceTotal is > 0 ? "−" + Money(invoice.AllowanceTotal.Value) : null));
        totals.AddRange(Optional(
            Strings.EInvoice_Charges,
            invoice.ChargeTotal is > 0 ? Money(invoice.ChargeTotal.Value) : null));
        totals.AddRange(Optional(Strings.EInvoice_Net, MoneyOrNull(invoice.NetTotal)));
        totals.AddRange(Optional(Strings.EInvoice_Tax, MoneyOrNull(invoice.TaxTotal)));
        totals.AddRange(Optional(Strings.EInvoice_Gross, MoneyOrNull(invoice.GrossTotal)));
        totals.AddRange(Optional(
            Strings.EInvoice_Prepaid,
            invoice.PrepaidAmount is > 0 ? "−" + Money(invoice.PrepaidAmount.Value) : null));
        Totals = totals;

        // An empty string rather than null means the view can bind to DueText without a null
        // check.
        DueText = invoice.DuePayable is { } due ? Money(due) : "";

        var payment = new List<LabeledValue>();
        payment.AddRange(Optional(Strings.EInvoice_DueDate, Date(invoice.DueDate)));
        payment.AddRange(Optional(Strings.EInvoice_Iban, invoice.Iban is { } iban ? Iban.Format(iban) : null));
        payment.AddRange(Optional(Strings.EInvoice_Bic, invoice.Bic));
        payment.AddRange(Optional(Strings.EInvoice_PaymentReference, invoice.PaymentReference));
        payment.AddRange(Optional(Strings.EInvoice_PaymentTerms, invoice.PaymentTerms));
        Payment = payment;

        // Notes are separated by a blank line. With no notes the join gives "", which makes
        // HasNotes false.
        Notes = string.Join("\n\n", invoice.Notes);
    }

    public ReceivedInvoice Invoice { get; }

    public string FileName { get; }
    public string Title { get; }

    public string Seller { get; }
    public string Buyer { get; }

    public IReadOnlyList<LabeledValue> Details { get; }
    public IReadOnlyList<ReceivedLineRow> Lines { get; }
    public IReadOnlyList<LabeledValue> Taxes { get; }
    public IReadOnlyList<LabeledValue> Totals { get; }

    public string DueText { get; }
    public IReadOnlyList<LabeledValue> Payment { get; }

    public string Notes { get; }
    public bool HasNotes => Notes.Length > 0;

    /// <summary>
    /// Builds a multi-line address block. The contact name is skipped when it is empty or repeats
    /// the company name. The country code is shown only when it is not "DE". Blank entries are
    /// filtered out, so the block has no empty lines.
    /// </summary>
    private static string Party(ReceivedParty p)
    {
        // Postal code and city share one line. A null part becomes an empty string in the
        // concatenation, so a null postal code with City "Berlin" gives " Berlin", which Trim
        // turns into "Berlin".
        var lines = new List<string?>
        {
            p.Name,
            p.ContactName is { Length: > 0 } contact && contact != p.Name ? contact : null,
            p.Street,
            (p.PostalCode + " " + p.City).Trim(),
            p.CountryCode is not null and not "DE" ? p.CountryCode : null,
            p.VatId is { } vat ? string.Format(Strings.EInvoice_VatId, vat) : null,
            p.TaxNumber is { } numberValue ? string.Format(Strings.EInvoice_TaxNumber, numberValue) : null,
            p.Email,
            p.Phone,
        };
        return string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l)));
    }

    /// <summary>
    /// Returns zero or one element, so each AddRange call appends a row only when the value has
    /// content.
    /// </summary>
    private static IEnumerable<LabeledValue> Optional(string label, string? value)
        => string.IsNullOrWhiteSpace(value) ? [] : [new LabeledValue(label, value)];

    private static string? Date(System.DateOnly? date)
        => date?.ToString("dd.MM.yyyy", Culture);

    /// <summary>
    /// The default format gives two decimals. The line unit price passes a wider format instead.
    /// </summary>
    private static string Money(decimal value, string format = "#,##0.00")
        => value.ToString(format, Culture) + " €";

    private static string? MoneyOrNull(decimal? value)
        => value is { } v ? Money(v) : null;

    /// <summary>
    /// A category code that is not listed here is shown as the raw code itself.
    /// </summary>
    private static string TaxCategoryName(string category) => category switch
    {
        "Z" => Strings.EInvoice_Tax_Z,
        "E" => Strings.EInvoice_Tax_E,
        "AE" => Strings.EInvoice_Tax_AE,
        "K" => Strings.EInvoice_Tax_K,
        "G" => Strings.EInvoice_Tax_G,
        "O" => Strings.EInvoice_Tax_O,
        _ => category,
    };

    // Common UN/ECE Rec. 20 measure units (X-Rechnung sends codes, not words).
    private static string UnitName(string? code) => code switch
    {
        "HUR" => "Std",
        "MIN" => "Min",
        "H87" or "C62" or "XPP" => "Stk",
        "MTR" => "m",
        "MTK" => "m²",
        "MTQ" => "m³",
        "KGM" => "kg",
        "TNE" => "t",
        "LTR" => "l",
        "KMT" => "km",
        "DAY" => "Tag",
        "LS" => "pauschal",
        null => "",
        _ => code,
    };
}
