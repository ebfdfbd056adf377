namespace App.Core.EInvoicing;

/// <summary>A structured summary of an inbound electronic invoice.</summary>
public sealed record ReceivedInvoice
{
    /// <summary>The detected interchange format.</summary>
    public required string FormatName { get; init; }

    /// <summary>The supplier's invoice number.</summary>
    public required string Number { get; init; }

    /// <summary>The issue date, if present.</summary>
    public DateOnly? Date { get; init; }

    /// <summary>The document type.</summary>
    public required string TypeName { get; init; }

    /// <summary>The currency code.</summary>
    public string? Currency { get; init; } = "EUR";

    /// <summary>The seller.</summary>
    public required ReceivedParty Seller { get; init; }

    /// <summary>The buyer.</summary>
    public required ReceivedParty Buyer { get; init; }

    /// <summary>The buyer reference or Leitweg-ID.</summary>
    public string? BuyerReference { get; init; }

    /// <summary>The delivery date.</summary>
    public DateOnly? DeliveryDate { get; init; }

    /// <summary>The period start.</summary>
    public DateOnly? PeriodStart { get; init; }

    /// <summary>The period end.</summary>
    public DateOnly? PeriodEnd { get; init; }

    /// <summary>The invoice lines.</summary>
    public IReadOnlyList<ReceivedLine> Lines { get; init; } = [];

    /// <summary>The tax (VAT) breakdown.</summary>
    public IReadOnlyList<ReceivedTax> Taxes { get; init; } = [];

    /// <summary>The sum of line net amounts.</summary>
    public decimal? LineTotal { get; init; }

    /// <summary>The total allowances.</summary>
    public decimal? AllowanceTotal { get; init; }

    /// <summary>The total charges.</summary>
    public decimal? ChargeTotal { get; init; }

    /// <summary>The net total before tax.</summary>
    public decimal? NetTotal { get; init; }

    /// <summary>The total tax.</summary>
    public decimal? TaxTotal { get; init; }

    /// <summary>The gross total including tax.</summary>
    public decimal? GrossTotal { get; init; }

    /// <summary>The prepaid (down-payment) amount.</summary>
    public decimal? PrepaidAmount { get; init; }

    /// <summary>The remaining amount payable.</summary>
    public decimal? DuePayable { get; init; }

    /// <summary>The payment due date.</summary>
    public DateOnly? DueDate { get; init; }

    /// <summary>The payment terms.</summary>
    public string? PaymentTerms { get; init; }

    /// <summary>The payment IBAN.</summary>
    public string? Iban { get; init; }

    /// <summary>The payment BIC.</summary>
    public string? Bic { get; init; }

    /// <summary>The payment reference.</summary>
    public string? PaymentReference { get; init; }

    /// <summary>Free-text notes.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>References to preceding invoices.</summary>
    public IReadOnlyList<string> PrecedingInvoices { get; init; } = [];

    /// <summary>The original XML document.</summary>
    public required byte[] Xml { get; init; }
}

/// <summary>A party (seller or buyer) of a received invoice.</summary>
/// <param name="Name">The name or company name.</param>
/// <param name="Street">The street address.</param>
/// <param name="PostalCode">The postal code.</param>
/// <param name="City">The city.</param>
/// <param name="CountryCode">The ISO country code.</param>
/// <param name="VatId">The VAT identification number.</param>
/// <param name="TaxNumber">The tax number.</param>
/// <param name="Email">The email address.</param>
/// <param name="Phone">The telephone number.</param>
/// <param name="ContactName">The contact person.</param>
public sealed record ReceivedParty(string? Name, string? Street, string? PostalCode, string? City,
    string? CountryCode, string? VatId, string? TaxNumber, string? Email, string? Phone,
    string? ContactName);
