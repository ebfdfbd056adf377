// Stand-in for the CII reader of the s2industries.ZUGFeRD library (not served here): reads a
// CrossIndustryInvoice (ZUGFeRD 2.x, Factur-X, XRechnung CII) or a ZUGFeRD 1 CrossIndustryDocument,
// whose elements differ in a few names, into an InvoiceDescriptor.
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

internal static class CiiReader
{
    public static InvoiceDescriptor Read(XElement root)
    {
        var context = root.El("ExchangedDocumentContext", "SpecifiedExchangedDocumentContext");
        var header = root.El("ExchangedDocument", "HeaderExchangedDocument") ?? throw new FormatException("ExchangedDocument is missing.");
        var transaction = root.El("SupplyChainTradeTransaction", "SpecifiedSupplyChainTradeTransaction")
                          ?? throw new FormatException("SupplyChainTradeTransaction is missing.");
        var d = new InvoiceDescriptor
        {
            BusinessProcess = context.El("BusinessProcessSpecifiedDocumentContextParameter").Text("ID"),
            Profile = XmlRead.ProfileOf(context.El("GuidelineSpecifiedDocumentContextParameter").Text("ID")),
            InvoiceNo = header.Text("ID"),
            Type = XmlRead.Type(header.Text("TypeCode"), InvoiceType.Invoice),
            InvoiceDate = XmlRead.Date(header.El("IssueDateTime")),
        };
        foreach (var note in header.Els("IncludedNote"))
            if (note.Text("Content") is { } content)
                d.AddNote(content);

        var agreement = transaction.El("ApplicableHeaderTradeAgreement", "ApplicableSupplyChainTradeAgreement");
        d.ReferenceOrderNo = agreement.Text("BuyerReference");
        (d.Seller, d.SellerContact, d.SellerElectronicAddress) = Party(agreement.El("SellerTradeParty"), d.SellerTaxRegistration);
        (d.Buyer, d.BuyerContact, d.BuyerElectronicAddress) = Party(agreement.El("BuyerTradeParty"), d.BuyerTaxRegistration);

        var delivery = transaction.El("ApplicableHeaderTradeDelivery", "ApplicableSupplyChainTradeDelivery");
        d.ActualDeliveryDate = XmlRead.Date(delivery.El("ActualDeliverySupplyChainEvent").El("OccurrenceDateTime"));

        var settlement = transaction.El("ApplicableHeaderTradeSettlement", "ApplicableSupplyChainTradeSettlement");
        d.PaymentReference = settlement.Text("PaymentReference");
        d.Currency = XmlRead.Currency(settlement.Text("InvoiceCurrencyCode"));
        foreach (var means in settlement.Els("SpecifiedTradeSettlementPaymentMeans"))
        {
            if (means.Text("TypeCode") is { } code && int.TryParse(code, out var number))
                d.PaymentMeansTypeCode ??= (PaymentMeansTypeCodes)number;
            d.PaymentMeansInformation ??= means.Text("Information");
            if (means.El("PayeePartyCreditorFinancialAccount") is { } account)
                d.CreditorBankAccounts.Add(new BankAccount
                {
                    IBAN = account.Text("IBANID"),
                    Name = account.Text("AccountName"),
                    ID = account.Text("ProprietaryID"),
                    BIC = means.El("PayeeSpecifiedCreditorFinancialInstitution").Text("BICID"),
                });
        }
        foreach (var tax in settlement.Els("ApplicableTradeTax"))
            d.Taxes.Add(new Tax
            {
                TaxAmount = tax.Dec("CalculatedAmount") ?? 0m,
                BasisAmount = tax.Dec("BasisAmount") ?? 0m,
                Percent = tax.Dec("RateApplicablePercent", "ApplicablePercent") ?? 0m,
                CategoryCode = XmlRead.Code<TaxCategoryCodes>(tax.Text("CategoryCode")),
                AllowanceChargeBasisAmount = tax.Dec("AllowanceChargeBasisAmount"),
                ExemptionReason = tax.Text("ExemptionReason"),
                ExemptionReasonCode = XmlRead.Code<TaxExemptionReasonCodes>(tax.Text("ExemptionReasonCode")),
            });
        var period = settlement.El("BillingSpecifiedPeriod");
        d.BillingPeriodStart = XmlRead.Date(period.El("StartDateTime"));
        d.BillingPeriodEnd = XmlRead.Date(period.El("EndDateTime"));
        foreach (var terms in settlement.Els("SpecifiedTradePaymentTerms"))
            d.PaymentTerms.Add(new PaymentTerms { Description = terms.Text("Description"), DueDate = XmlRead.Date(terms.El("DueDateDateTime")) });

        var sum = settlement.El("SpecifiedTradeSettlementHeaderMonetarySummation", "SpecifiedTradeSettlementMonetarySummation");
        // A second TaxTotalAmount may give the tax in the tax currency; the invoice currency's one counts.
        var taxTotals = sum.Els("TaxTotalAmount").ToList();
        d.SetTotals(sum.Dec("LineTotalAmount"), sum.Dec("ChargeTotalAmount"), sum.Dec("AllowanceTotalAmount"),
            sum.Dec("TaxBasisTotalAmount"),
            XmlRead.Dec(taxTotals.FirstOrDefault(t => t.Attribute("currencyID")?.Value == d.Currency.ToString()) ?? taxTotals.FirstOrDefault()),
            sum.Dec("GrandTotalAmount"), sum.Dec("TotalPrepaidAmount"), sum.Dec("DuePayableAmount"));
        foreach (var reference in settlement.Els("InvoiceReferencedDocument"))
            if (reference.Text("IssuerAssignedID") is { } id)
                d.AddInvoiceReferencedDocument(id, XmlRead.Date(reference.El("FormattedIssueDateTime")));

        foreach (var line in transaction.Els("IncludedSupplyChainTradeLineItem"))
            d.TradeLineItems.Add(Line(line));
        return d;
    }

    private static TradeLineItem Line(XElement line)
    {
        var product = line.El("SpecifiedTradeProduct");
        var agreement = line.El("SpecifiedLineTradeAgreement", "SpecifiedSupplyChainTradeAgreement");
        var quantity = line.El("SpecifiedLineTradeDelivery", "SpecifiedSupplyChainTradeDelivery").El("BilledQuantity");
        var settlement = line.El("SpecifiedLineTradeSettlement", "SpecifiedSupplyChainTradeSettlement");
        var tax = settlement.El("ApplicableTradeTax");
        return new TradeLineItem
        {
            AssociatedDocument = new AssociatedDocument { LineID = line.El("AssociatedDocumentLineDocument").Text("LineID") },
            Name = product.Text("Name"),
            Description = product.Text("Description"),
            SellerAssignedID = product.Text("SellerAssignedID"),
            BilledQuantity = XmlRead.Dec(quantity) ?? 0m,
            UnitCode = XmlRead.Code<QuantityCodes>(quantity?.Attribute("unitCode")?.Value),
            NetUnitPrice = UnitPrice(agreement.El("NetPriceProductTradePrice")) ?? 0m,
            GrossUnitPrice = UnitPrice(agreement.El("GrossPriceProductTradePrice")),
            LineTotalAmount = settlement.El("SpecifiedTradeSettlementLineMonetarySummation", "SpecifiedTradeSettlementMonetarySummation").Dec("LineTotalAmount"),
            TaxCategoryCode = XmlRead.Code<TaxCategoryCodes>(tax.Text("CategoryCode")),
            TaxPercent = tax.Dec("RateApplicablePercent", "ApplicablePercent") ?? 0m,
        };
    }

    /// <summary>The price for one unit: the charge amount divided by its base quantity (BT-149), if given.</summary>
    private static decimal? UnitPrice(XElement? price) =>
        price.Dec("ChargeAmount") is { } amount
            ? price.Dec("BasisQuantity") is { } basis and not 0m ? amount / basis : amount
            : null;

    private static (Party?, Contact?, ElectronicAddress?) Party(XElement? party, List<TaxRegistration> taxes)
    {
        if (party is null)
            return (null, null, null);
        var address = party.El("PostalTradeAddress");
        var result = new Party
        {
            ID = party.Text("ID"),
            Name = party.Text("Name"),
            Postcode = address.Text("PostcodeCode"),
            Street = address.Text("LineOne"),
            Street2 = address.Text("LineTwo"),
            City = address.Text("CityName"),
            Country = XmlRead.Code<CountryCodes>(address.Text("CountryID")),
        };
        var c = party.El("DefinedTradeContact");
        var contact = c is null ? null : new Contact
        {
            Name = c.Text("PersonName"),
            OrgUnit = c.Text("DepartmentName"),
            PhoneNo = c.El("TelephoneUniversalCommunication").Text("CompleteNumber"),
            FaxNo = c.El("FaxUniversalCommunication").Text("CompleteNumber"),
            EmailAddress = c.El("EmailURIUniversalCommunication").Text("URIID"),
        };
        foreach (var registration in party.Els("SpecifiedTaxRegistration"))
        {
            var id = registration.El("ID");
            if (XmlRead.Value(id) is { } no && XmlRead.Code<TaxRegistrationSchemeID>(id!.Attribute("schemeID")?.Value) is { } scheme)
                taxes.Add(new TaxRegistration { No = no, SchemeID = scheme });
        }
        return (result, contact, XmlRead.Address(party.El("URIUniversalCommunication").El("URIID")));
    }
}
