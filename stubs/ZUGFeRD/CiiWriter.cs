// Stand-in for the CII writer of the s2industries.ZUGFeRD library (not served here): writes an
// InvoiceDescriptor as a UN/CEFACT CrossIndustryInvoice (D16B) in the element order of its schema.
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

internal static class CiiWriter
{
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    private static readonly XNamespace Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The specification identifier (BT-24) of each profile.</summary>
    internal static string GuidelineId(Profile profile) => profile switch
    {
        Profile.Minimum => "urn:factur-x.eu:1p0:minimum",
        Profile.BasicWL => "urn:factur-x.eu:1p0:basicwl",
        Profile.Basic => "urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic",
        Profile.EN16931 => "urn:cen.eu:en16931:2017",
        Profile.Extended => "urn:cen.eu:en16931:2017#conformant#urn:factur-x.eu:1p0:extended",
        Profile.XRechnung => "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0",
        _ => throw new NotSupportedException($"Profile {profile} cannot be written."),
    };

    public static void Write(InvoiceDescriptor d, Stream stream, Profile profile)
    {
        var c = d.Currency.ToString();
        var root = new XElement(Rsm + "CrossIndustryInvoice",
            new XAttribute(XNamespace.Xmlns + "rsm", Rsm),
            new XAttribute(XNamespace.Xmlns + "ram", Ram),
            new XAttribute(XNamespace.Xmlns + "udt", Udt),
            new XAttribute(XNamespace.Xmlns + "qdt", Qdt),
            new XElement(Rsm + "ExchangedDocumentContext",
                d.BusinessProcess is { Length: > 0 } bp ? R("BusinessProcessSpecifiedDocumentContextParameter", R("ID", bp)) : null,
                R("GuidelineSpecifiedDocumentContextParameter", R("ID", GuidelineId(profile)))),
            new XElement(Rsm + "ExchangedDocument",
                R("ID", d.InvoiceNo),
                R("TypeCode", ((int)d.Type).ToString(Inv)),
                Date("IssueDateTime", d.InvoiceDate),
                d.Notes.Where(n => !string.IsNullOrEmpty(n.Content)).Select(n => R("IncludedNote", R("Content", n.Content)))),
            new XElement(Rsm + "SupplyChainTradeTransaction",
                d.TradeLineItems.Select(Line),
                R("ApplicableHeaderTradeAgreement",
                    R("BuyerReference", d.ReferenceOrderNo),
                    Party("SellerTradeParty", d.Seller, d.SellerContact, d.SellerElectronicAddress, d.SellerTaxRegistration),
                    Party("BuyerTradeParty", d.Buyer, d.BuyerContact, d.BuyerElectronicAddress, d.BuyerTaxRegistration)),
                R("ApplicableHeaderTradeDelivery",
                    d.ActualDeliveryDate is null ? null : R("ActualDeliverySupplyChainEvent", Date("OccurrenceDateTime", d.ActualDeliveryDate))),
                R("ApplicableHeaderTradeSettlement",
                    R("PaymentReference", d.PaymentReference),
                    R("InvoiceCurrencyCode", c),
                    PaymentMeans(d),
                    d.Taxes.Select(t => R("ApplicableTradeTax",
                        R("CalculatedAmount", Amount(t.TaxAmount)),
                        R("TypeCode", t.TypeCode.ToString()),
                        R("ExemptionReason", t.ExemptionReason),
                        R("BasisAmount", Amount(t.BasisAmount)),
                        R("AllowanceChargeBasisAmount", Amount(t.AllowanceChargeBasisAmount)),
                        R("CategoryCode", t.CategoryCode?.ToString()),
                        R("ExemptionReasonCode", t.ExemptionReasonCode?.ToString().Replace('_', '-').ToUpperInvariant()),
                        R("RateApplicablePercent", Amount(t.Percent)))),
                    d.BillingPeriodStart is null && d.BillingPeriodEnd is null ? null : R("BillingSpecifiedPeriod",
                        Date("StartDateTime", d.BillingPeriodStart), Date("EndDateTime", d.BillingPeriodEnd)),
                    d.TradeAllowances.Select(Allowance),
                    PaymentTerms(d.PaymentTerms),
                    R("SpecifiedTradeSettlementHeaderMonetarySummation",
                        R("LineTotalAmount", Amount(d.LineTotalAmount)),
                        R("ChargeTotalAmount", Amount(d.ChargeTotalAmount)),
                        R("AllowanceTotalAmount", Amount(d.AllowanceTotalAmount)),
                        R("TaxBasisTotalAmount", Amount(d.TaxBasisAmount)),
                        d.TaxTotalAmount is { } tax ? R("TaxTotalAmount", new XAttribute("currencyID", c), Amount(tax)) : null,
                        R("GrandTotalAmount", Amount(d.GrandTotalAmount)),
                        R("TotalPrepaidAmount", Amount(d.TotalPrepaidAmount)),
                        R("DuePayableAmount", Amount(d.DuePayableAmount))),
                    d.GetInvoiceReferencedDocuments().Select(r => R("InvoiceReferencedDocument",
                        R("IssuerAssignedID", r.ID),
                        r.IssueDateTime is { } rd
                            ? R("FormattedIssueDateTime", new XElement(Qdt + "DateTimeString", new XAttribute("format", "102"), rd.ToString("yyyyMMdd", Inv)))
                            : null)))));

        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
        using var writer = XmlWriter.Create(stream, settings);
        new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Save(writer);
    }

    private static XElement? Line(TradeLineItem l)
    {
        var gross = l.GrossUnitPrice ?? (l.TradeAllowances.Count > 0 ? l.NetUnitPrice + l.TradeAllowances.Sum(a => a.ActualAmount) : null);
        return R("IncludedSupplyChainTradeLineItem",
            R("AssociatedDocumentLineDocument", R("LineID", l.AssociatedDocument?.LineID)),
            R("SpecifiedTradeProduct", R("SellerAssignedID", l.SellerAssignedID), R("Name", l.Name), R("Description", l.Description)),
            R("SpecifiedLineTradeAgreement",
                gross is null ? null : R("GrossPriceProductTradePrice",
                    R("ChargeAmount", Price(gross.Value)),
                    l.TradeAllowances.Select(a => R("AppliedTradeAllowanceCharge",
                        R("ChargeIndicator", new XElement(Udt + "Indicator", "false")),
                        R("ActualAmount", Price(a.ActualAmount)),
                        R("Reason", a.Reason)))),
                R("NetPriceProductTradePrice", R("ChargeAmount", Price(l.NetUnitPrice)))),
            R("SpecifiedLineTradeDelivery",
                R("BilledQuantity", new XAttribute("unitCode", (l.UnitCode ?? QuantityCodes.C62).ToString()), l.BilledQuantity.ToString("0.####", Inv))),
            R("SpecifiedLineTradeSettlement",
                R("ApplicableTradeTax",
                    R("TypeCode", l.TaxType.ToString()),
                    R("CategoryCode", l.TaxCategoryCode?.ToString()),
                    R("RateApplicablePercent", Amount(l.TaxPercent))),
                R("SpecifiedTradeSettlementLineMonetarySummation",
                    R("LineTotalAmount", Amount(l.LineTotalAmount ?? l.BilledQuantity * l.NetUnitPrice)))));
    }

    private static XElement? Party(string name, Party? p, Contact? contact, ElectronicAddress? address, List<TaxRegistration> taxes)
    {
        if (p is null)
            return null;
        return R(name,
            R("ID", p.ID),
            R("Name", p.Name),
            contact is null ? null : R("DefinedTradeContact",
                R("PersonName", contact.Name),
                R("DepartmentName", contact.OrgUnit),
                string.IsNullOrEmpty(contact.PhoneNo) ? null : R("TelephoneUniversalCommunication", R("CompleteNumber", contact.PhoneNo)),
                string.IsNullOrEmpty(contact.FaxNo) ? null : R("FaxUniversalCommunication", R("CompleteNumber", contact.FaxNo)),
                string.IsNullOrEmpty(contact.EmailAddress) ? null : R("EmailURIUniversalCommunication", R("URIID", contact.EmailAddress))),
            R("PostalTradeAddress",
                R("PostcodeCode", p.Postcode),
                R("LineOne", p.Street),
                R("LineTwo", p.Street2),
                R("CityName", p.City),
                R("CountryID", p.Country?.ToString())),
            address?.ElectronicAddressSchemeID is { } scheme && !string.IsNullOrEmpty(address.Address)
                ? R("URIUniversalCommunication", R("URIID", new XAttribute("schemeID", SchemeCode(scheme)), address.Address))
                : null,
            taxes.Where(t => !string.IsNullOrEmpty(t.No)).Select(t =>
                R("SpecifiedTaxRegistration", R("ID", new XAttribute("schemeID", t.SchemeID.ToString()), t.No))));
    }

    internal static string SchemeCode(ElectronicAddressSchemeIdentifiers scheme) =>
        scheme == ElectronicAddressSchemeIdentifiers.PublicAuthorityID ? "0204" : scheme.ToString();

    private static IEnumerable<XElement?> PaymentMeans(InvoiceDescriptor d)
    {
        if (d.PaymentMeansTypeCode is not { } code)
            yield break;
        // One payment means per creditor account (BG-16 with BG-17).
        var accounts = d.CreditorBankAccounts.Count > 0 ? d.CreditorBankAccounts.Cast<BankAccount?>() : [null];
        foreach (var account in accounts)
            yield return R("SpecifiedTradeSettlementPaymentMeans",
                R("TypeCode", ((int)code).ToString(Inv)),
                R("Information", d.PaymentMeansInformation),
                account is null ? null : R("PayeePartyCreditorFinancialAccount",
                    R("IBANID", account.IBAN), R("AccountName", account.Name), R("ProprietaryID", account.ID)),
                string.IsNullOrEmpty(account?.BIC) ? null : R("PayeeSpecifiedCreditorFinancialInstitution", R("BICID", account.BIC)));
    }

    /// <summary>
    /// EN 16931 allows one payment terms element in CII, so all terms become lines of one description
    /// with the first due date. A cash discount is written in the XRechnung form
    /// #SKONTO#TAGE=n#PROZENT=p#BASISBETRAG=b#.
    /// </summary>
    private static XElement? PaymentTerms(List<PaymentTerms> terms)
    {
        if (terms.Count == 0)
            return null;
        var lines = terms.Select(t => t.PaymentTermsType == PaymentTermsType.Skonto
                ? $"#SKONTO#TAGE={t.DueDays ?? 0}#PROZENT={(t.Percentage ?? 0).ToString("0.00", Inv)}#"
                  + (t.BaseAmount is { } b ? $"BASISBETRAG={b.ToString("0.00", Inv)}#" : "")
                : t.Description)
            .Where(s => !string.IsNullOrEmpty(s));
        var description = string.Join("\n", lines);
        if (terms.Any(t => t.PaymentTermsType == PaymentTermsType.Skonto))
            description += "\n";
        return R("SpecifiedTradePaymentTerms",
            R("Description", description),
            Date("DueDateDateTime", terms.FirstOrDefault(t => t.DueDate is not null)?.DueDate));
    }

    private static XElement? Allowance(TradeAllowance a) =>
        R("SpecifiedTradeAllowanceCharge",
            R("ChargeIndicator", new XElement(Udt + "Indicator", "false")),
            R("BasisAmount", Amount(a.BasisAmount)),
            R("ActualAmount", Amount(a.ActualAmount)),
            R("ReasonCode", a.ReasonCode?.ToString()),
            R("Reason", a.Reason),
            R("CategoryTradeTax",
                R("TypeCode", a.TaxType.ToString()),
                R("CategoryCode", a.TaxCategoryCode?.ToString()),
                R("RateApplicablePercent", Amount(a.TaxPercent))));

    /// <summary>A ram element; null (left out) when it would have no text and no children.</summary>
    private static XElement? R(string name, params object?[] content)
    {
        var element = new XElement(Ram + name, content);
        return element.HasElements || element.Value.Length > 0 ? element : null;
    }

    private static XElement? Date(string name, DateTime? value) => value is { } v
        ? R(name, new XElement(Udt + "DateTimeString", new XAttribute("format", "102"), v.ToString("yyyyMMdd", Inv)))
        : null;

    private static string? Amount(decimal? value) =>
        value is { } v ? Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv) : null;

    private static string Price(decimal value) => value.ToString("0.00##", Inv);
}
