// Stand-in for the party, payment and line classes of the s2industries.ZUGFeRD library (not served
// here): plain data holders with the members App.EInvoice reads and sets.
namespace s2industries.ZUGFeRD;

public class Party
{
    /// <summary>Seller or buyer identifier (BT-29/BT-46).</summary>
    public string? ID { get; set; }
    public string? Name { get; set; }
    public string? Postcode { get; set; }
    public string? City { get; set; }
    public string? Street { get; set; }
    public string? Street2 { get; set; }
    public CountryCodes? Country { get; set; }
}

public class Contact
{
    public string? Name { get; set; }
    public string? OrgUnit { get; set; }
    public string? EmailAddress { get; set; }
    public string? PhoneNo { get; set; }
    public string? FaxNo { get; set; }
}

public class TaxRegistration
{
    public string? No { get; set; }
    public TaxRegistrationSchemeID SchemeID { get; set; }
}

public class ElectronicAddress
{
    public string? Address { get; set; }
    /// <summary>Null for a scheme this list does not hold.</summary>
    public ElectronicAddressSchemeIdentifiers? ElectronicAddressSchemeID { get; set; }
}

public class BankAccount
{
    public string? IBAN { get; set; }
    public string? BIC { get; set; }
    public string? ID { get; set; }
    public string? Bankleitzahl { get; set; }
    public string? BankName { get; set; }
    public string? Name { get; set; }
}

public class PaymentTerms
{
    public string? Description { get; set; }
    public DateTime? DueDate { get; set; }
    public PaymentTermsType? PaymentTermsType { get; set; }
    public int? DueDays { get; set; }
    public decimal? Percentage { get; set; }
    public decimal? BaseAmount { get; set; }
    public decimal? ActualAmount { get; set; }
    public DateTime? MaturityDate { get; set; }
}

public class Note
{
    public string Content { get; set; } = "";
}

public class InvoiceReferencedDocument
{
    public string ID { get; set; } = "";
    public DateTime? IssueDateTime { get; set; }
}

/// <summary>A document-level VAT breakdown entry (BG-23).</summary>
public class Tax
{
    public decimal BasisAmount { get; set; }
    public decimal Percent { get; set; }
    public decimal TaxAmount { get; set; }
    public TaxTypes TypeCode { get; set; } = TaxTypes.VAT;
    public TaxCategoryCodes? CategoryCode { get; set; }
    public decimal? AllowanceChargeBasisAmount { get; set; }
    public TaxExemptionReasonCodes? ExemptionReasonCode { get; set; }
    public string? ExemptionReason { get; set; }
}

/// <summary>An allowance on the document (BG-20) or on a line's gross price (BT-147).</summary>
public class TradeAllowance
{
    public decimal? BasisAmount { get; set; }
    public CurrencyCodes Currency { get; set; }
    public decimal ActualAmount { get; set; }
    public string? Reason { get; set; }
    public AllowanceReasonCodes? ReasonCode { get; set; }
    public TaxTypes TaxType { get; set; } = TaxTypes.VAT;
    public TaxCategoryCodes? TaxCategoryCode { get; set; }
    public decimal? TaxPercent { get; set; }
}

public class AssociatedDocument
{
    public string? LineID { get; set; }
}

public class TradeLineItem
{
    public AssociatedDocument? AssociatedDocument { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? SellerAssignedID { get; set; }
    public decimal BilledQuantity { get; set; }
    public QuantityCodes? UnitCode { get; set; }
    public decimal NetUnitPrice { get; set; }
    public decimal? GrossUnitPrice { get; set; }
    public decimal? LineTotalAmount { get; set; }
    public TaxTypes TaxType { get; set; } = TaxTypes.VAT;
    public TaxCategoryCodes? TaxCategoryCode { get; set; }
    public decimal TaxPercent { get; set; }
    /// <summary>Allowances on the gross unit price; the net price is the gross price less these.</summary>
    public List<TradeAllowance> TradeAllowances { get; } = [];

    public void AddTradeAllowance(CurrencyCodes currency, decimal basisAmount, decimal actualAmount, string? reason) =>
        TradeAllowances.Add(new TradeAllowance { Currency = currency, BasisAmount = basisAmount, ActualAmount = actualAmount, Reason = reason });
}
