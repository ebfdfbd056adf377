// Stand-in for InvoiceDescriptor of the s2industries.ZUGFeRD library (not served here): the invoice
// data App.EInvoice builds and reads, saved as UN/CEFACT CII (CiiWriter) and loaded from CII or UBL
// (CiiReader, UblReader).
namespace s2industries.ZUGFeRD;

public class InvoiceDescriptor
{
    public string? InvoiceNo { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public InvoiceType Type { get; set; } = InvoiceType.Invoice;
    public CurrencyCodes Currency { get; set; } = CurrencyCodes.EUR;
    /// <summary>The profile named by a loaded document's guideline id.</summary>
    public Profile Profile { get; set; } = Profile.Unknown;
    /// <summary>BT-23.</summary>
    public string? BusinessProcess { get; set; }
    /// <summary>The buyer reference (BT-10), the Leitweg-ID in XRechnung.</summary>
    public string? ReferenceOrderNo { get; set; }
    public List<Note> Notes { get; } = [];

    public Party? Seller { get; set; }
    public Contact? SellerContact { get; set; }
    public List<TaxRegistration> SellerTaxRegistration { get; } = [];
    public ElectronicAddress? SellerElectronicAddress { get; set; }
    public Party? Buyer { get; set; }
    public Contact? BuyerContact { get; set; }
    public List<TaxRegistration> BuyerTaxRegistration { get; } = [];
    public ElectronicAddress? BuyerElectronicAddress { get; set; }

    public DateTime? ActualDeliveryDate { get; set; }
    public DateTime? BillingPeriodStart { get; set; }
    public DateTime? BillingPeriodEnd { get; set; }

    public List<TradeLineItem> TradeLineItems { get; } = [];
    public List<TradeAllowance> TradeAllowances { get; } = [];
    public List<Tax> Taxes { get; } = [];

    public decimal? LineTotalAmount { get; set; }
    public decimal? ChargeTotalAmount { get; set; }
    public decimal? AllowanceTotalAmount { get; set; }
    public decimal? TaxBasisAmount { get; set; }
    public decimal? TaxTotalAmount { get; set; }
    public decimal? GrandTotalAmount { get; set; }
    public decimal? TotalPrepaidAmount { get; set; }
    public decimal? DuePayableAmount { get; set; }

    public string? PaymentReference { get; set; }
    public PaymentMeansTypeCodes? PaymentMeansTypeCode { get; set; }
    public string? PaymentMeansInformation { get; set; }
    public List<BankAccount> CreditorBankAccounts { get; } = [];
    public List<PaymentTerms> PaymentTerms { get; } = [];

    private readonly List<InvoiceReferencedDocument> _invoiceReferencedDocuments = [];

    public static InvoiceDescriptor CreateInvoice(string invoiceNo, DateTime invoiceDate, CurrencyCodes currency) =>
        new() { InvoiceNo = invoiceNo, InvoiceDate = invoiceDate, Currency = currency };

    /// <summary>Reads a CII (CrossIndustryInvoice, or ZUGFeRD 1 CrossIndustryDocument) or UBL
    /// Invoice/CreditNote document. Throws on anything else.</summary>
    public static InvoiceDescriptor Load(Stream stream)
    {
        var root = XmlRead.Parse(stream);
        return root.Name.LocalName switch
        {
            "CrossIndustryInvoice" or "CrossIndustryDocument" => CiiReader.Read(root),
            "Invoice" or "CreditNote" => UblReader.Read(root),
            var name => throw new FormatException($"'{name}' is no CII or UBL invoice."),
        };
    }

    /// <summary>Writes the invoice as UN/CEFACT CII (D16B, as ZUGFeRD 2.3, Factur-X and XRechnung use it).</summary>
    public void Save(Stream stream, ZUGFeRDVersion version, Profile profile) => CiiWriter.Write(this, stream, profile);

    public void AddNote(string content) => Notes.Add(new Note { Content = content });

    public void AddInvoiceReferencedDocument(string id, DateTime? issueDateTime = null) =>
        _invoiceReferencedDocuments.Add(new InvoiceReferencedDocument { ID = id, IssueDateTime = issueDateTime });

    public List<InvoiceReferencedDocument> GetInvoiceReferencedDocuments() => _invoiceReferencedDocuments;

    public void SetSeller(string name, string? postcode, string? city, string? street, CountryCodes country, string? id = null) =>
        Seller = new Party { Name = name, Postcode = postcode, City = city, Street = street, Country = country, ID = id };

    public void SetBuyer(string name, string? postcode, string? city, string? street, CountryCodes country, string? id = null) =>
        Buyer = new Party { Name = name, Postcode = postcode, City = city, Street = street, Country = country, ID = id };

    public void SetSellerContact(string? name = null, string? orgunit = null, string? emailAddress = null, string? phoneno = null, string? faxno = null) =>
        SellerContact = new Contact { Name = name, OrgUnit = orgunit, EmailAddress = emailAddress, PhoneNo = phoneno, FaxNo = faxno };

    public void SetSellerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme) =>
        SellerElectronicAddress = new ElectronicAddress { Address = address, ElectronicAddressSchemeID = scheme };

    public void SetBuyerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme) =>
        BuyerElectronicAddress = new ElectronicAddress { Address = address, ElectronicAddressSchemeID = scheme };

    public void AddSellerTaxRegistration(string no, TaxRegistrationSchemeID scheme) =>
        SellerTaxRegistration.Add(new TaxRegistration { No = no, SchemeID = scheme });

    public void AddBuyerTaxRegistration(string no, TaxRegistrationSchemeID scheme) =>
        BuyerTaxRegistration.Add(new TaxRegistration { No = no, SchemeID = scheme });

    public TradeLineItem AddTradeLineItem(string lineID, string name, decimal netUnitPrice, QuantityCodes unitCode,
        string? description, string? sellerAssignedID, decimal? grossUnitPrice, decimal billedQuantity,
        decimal? lineTotalAmount, TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent)
    {
        var item = new TradeLineItem
        {
            AssociatedDocument = new AssociatedDocument { LineID = lineID },
            Name = name,
            Description = description,
            SellerAssignedID = sellerAssignedID,
            NetUnitPrice = netUnitPrice,
            GrossUnitPrice = grossUnitPrice,
            UnitCode = unitCode,
            BilledQuantity = billedQuantity,
            LineTotalAmount = lineTotalAmount,
            TaxType = taxType,
            TaxCategoryCode = categoryCode,
            TaxPercent = taxPercent,
        };
        TradeLineItems.Add(item);
        return item;
    }

    public void AddTradeAllowance(decimal? basisAmount, CurrencyCodes currency, decimal actualAmount, string? reason,
        TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent, AllowanceReasonCodes? reasonCode = null) =>
        TradeAllowances.Add(new TradeAllowance
        {
            BasisAmount = basisAmount, Currency = currency, ActualAmount = actualAmount, Reason = reason,
            TaxType = taxType, TaxCategoryCode = categoryCode, TaxPercent = taxPercent, ReasonCode = reasonCode,
        });

    public void AddApplicableTradeTax(decimal basisAmount, decimal percent, decimal taxAmount, TaxTypes typeCode,
        TaxCategoryCodes? categoryCode = null, decimal? allowanceChargeBasisAmount = null,
        TaxExemptionReasonCodes? exemptionReasonCode = null, string? exemptionReason = null) =>
        Taxes.Add(new Tax
        {
            BasisAmount = basisAmount, Percent = percent, TaxAmount = taxAmount, TypeCode = typeCode,
            CategoryCode = categoryCode, AllowanceChargeBasisAmount = allowanceChargeBasisAmount,
            ExemptionReasonCode = exemptionReasonCode, ExemptionReason = exemptionReason,
        });

    public void SetTotals(decimal? lineTotalAmount, decimal? chargeTotalAmount, decimal? allowanceTotalAmount,
        decimal? taxBasisAmount, decimal? taxTotalAmount, decimal? grandTotalAmount, decimal? totalPrepaidAmount,
        decimal? duePayableAmount)
    {
        LineTotalAmount = lineTotalAmount;
        ChargeTotalAmount = chargeTotalAmount;
        AllowanceTotalAmount = allowanceTotalAmount;
        TaxBasisAmount = taxBasisAmount;
        TaxTotalAmount = taxTotalAmount;
        GrandTotalAmount = grandTotalAmount;
        TotalPrepaidAmount = totalPrepaidAmount;
        DuePayableAmount = duePayableAmount;
    }

    public void SetPaymentMeans(PaymentMeansTypeCodes paymentCode, string? information = null)
    {
        PaymentMeansTypeCode = paymentCode;
        PaymentMeansInformation = information;
    }

    public void AddCreditorFinancialAccount(string iban, string? bic, string? id = null, string? bankleitzahl = null,
        string? bankName = null, string? name = null) =>
        CreditorBankAccounts.Add(new BankAccount { IBAN = iban, BIC = bic, ID = id, Bankleitzahl = bankleitzahl, BankName = bankName, Name = name });

    public void AddTradePaymentTerms(string description, DateTime? dueDate = null, PaymentTermsType? paymentTermsType = null,
        int? dueDays = null, decimal? percentage = null, decimal? baseAmount = null, decimal? actualAmount = null,
        DateTime? maturityDate = null) =>
        PaymentTerms.Add(new PaymentTerms
        {
            Description = description, DueDate = dueDate, PaymentTermsType = paymentTermsType, DueDays = dueDays,
            Percentage = percentage, BaseAmount = baseAmount, ActualAmount = actualAmount, MaturityDate = maturityDate,
        });
}
