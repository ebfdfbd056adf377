// Stand-in for the UBL reader of the s2industries.ZUGFeRD library (not served here): reads an OASIS
// UBL 2.1 Invoice or CreditNote (as XRechnung UBL and Peppol use them) into an InvoiceDescriptor.
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

internal static class UblReader
{
    public static InvoiceDescriptor Read(XElement root)
    {
        var creditNote = root.Name.LocalName == "CreditNote";
        var d = new InvoiceDescriptor
        {
            Profile = XmlRead.ProfileOf(root.Text("CustomizationID")),
            BusinessProcess = root.Text("ProfileID"),
            InvoiceNo = root.Text("ID"),
            InvoiceDate = XmlRead.Date(root.El("IssueDate")),
            Type = XmlRead.Type(root.Text("InvoiceTypeCode", "CreditNoteTypeCode"), creditNote ? InvoiceType.CreditNote : InvoiceType.Invoice),
            Currency = XmlRead.Currency(root.Text("DocumentCurrencyCode")),
            ReferenceOrderNo = root.Text("BuyerReference"),
            ActualDeliveryDate = XmlRead.Date(root.El("Delivery").El("ActualDeliveryDate")),
        };
        foreach (var note in root.Els("Note"))
            if (XmlRead.Value(note) is { } content)
                d.AddNote(content);
        var period = root.El("InvoicePeriod");
        d.BillingPeriodStart = XmlRead.Date(period.El("StartDate"));
        d.BillingPeriodEnd = XmlRead.Date(period.El("EndDate"));
        foreach (var reference in root.Els("BillingReference").Select(r => r.El("InvoiceDocumentReference")))
            if (reference.Text("ID") is { } id)
                d.AddInvoiceReferencedDocument(id, XmlRead.Date(reference.El("IssueDate")));

        (d.Seller, d.SellerContact, d.SellerElectronicAddress) = Party(root.El("AccountingSupplierParty").El("Party"), d.SellerTaxRegistration);
        (d.Buyer, d.BuyerContact, d.BuyerElectronicAddress) = Party(root.El("AccountingCustomerParty").El("Party"), d.BuyerTaxRegistration);

        var means = root.Els("PaymentMeans").ToList();
        foreach (var m in means)
        {
            if (m.Text("PaymentMeansCode") is { } code && int.TryParse(code, out var number))
                d.PaymentMeansTypeCode ??= (PaymentMeansTypeCodes)number;
            d.PaymentReference ??= m.Text("PaymentID");
            if (m.El("PayeeFinancialAccount") is { } account)
                d.CreditorBankAccounts.Add(new BankAccount
                {
                    IBAN = account.Text("ID"),
                    Name = account.Text("Name"),
                    BIC = account.El("FinancialInstitutionBranch").Text("ID"),
                });
        }
        // The invoice carries its due date itself; a credit note in its payment means.
        var dueDate = XmlRead.Date(root.El("DueDate")) ?? means.Select(m => XmlRead.Date(m.El("PaymentDueDate"))).FirstOrDefault(x => x is not null);
        var terms = string.Join("\n", root.Els("PaymentTerms").Select(t => t.Text("Note")).Where(t => t is not null));
        if (dueDate is not null || terms.Length > 0)
            d.PaymentTerms.Add(new PaymentTerms { Description = terms.Length > 0 ? terms : null, DueDate = dueDate });

        // A second TaxTotal may give the tax in the tax currency; the one with the breakdown counts.
        var taxTotals = root.Els("TaxTotal").ToList();
        var taxTotal = taxTotals.FirstOrDefault(t => t.El("TaxSubtotal") is not null) ?? taxTotals.FirstOrDefault();
        foreach (var sub in taxTotal.Els("TaxSubtotal"))
        {
            var category = sub.El("TaxCategory");
            d.Taxes.Add(new Tax
            {
                BasisAmount = sub.Dec("TaxableAmount") ?? 0m,
                TaxAmount = sub.Dec("TaxAmount") ?? 0m,
                Percent = category.Dec("Percent") ?? 0m,
                CategoryCode = XmlRead.Code<TaxCategoryCodes>(category.Text("ID")),
                ExemptionReason = category.Text("TaxExemptionReason"),
                ExemptionReasonCode = XmlRead.Code<TaxExemptionReasonCodes>(category.Text("TaxExemptionReasonCode")),
            });
        }
        // Document-level AllowanceCharge elements are not read in this stub, so TradeAllowances
        // stays empty after a UBL load; the library's UBL reader reads them into the descriptor's
        // allowances and charges.
        var total = root.El("LegalMonetaryTotal");
        d.SetTotals(total.Dec("LineExtensionAmount"), total.Dec("ChargeTotalAmount"), total.Dec("AllowanceTotalAmount"),
            total.Dec("TaxExclusiveAmount"), taxTotal.Dec("TaxAmount"), total.Dec("TaxInclusiveAmount"),
            total.Dec("PrepaidAmount"), total.Dec("PayableAmount"));

        foreach (var line in root.Els("InvoiceLine", "CreditNoteLine"))
            d.TradeLineItems.Add(Line(line));
        return d;
    }

    private static TradeLineItem Line(XElement line)
    {
        var quantity = line.El("InvoicedQuantity", "CreditedQuantity");
        var item = line.El("Item");
        var tax = item.El("ClassifiedTaxCategory");
        var price = line.El("Price");
        var baseQuantity = price.Dec("BaseQuantity") is { } b and not 0m ? b : 1m;
        return new TradeLineItem
        {
            AssociatedDocument = new AssociatedDocument { LineID = line.Text("ID") },
            Name = item.Text("Name"),
            Description = item.Text("Description"),
            SellerAssignedID = item.El("SellersItemIdentification").Text("ID"),
            BilledQuantity = XmlRead.Dec(quantity) ?? 0m,
            UnitCode = XmlRead.Code<QuantityCodes>(quantity?.Attribute("unitCode")?.Value),
            NetUnitPrice = (price.Dec("PriceAmount") ?? 0m) / baseQuantity,
            GrossUnitPrice = price.El("AllowanceCharge").Dec("BaseAmount") / baseQuantity,
            LineTotalAmount = line.Dec("LineExtensionAmount"),
            TaxCategoryCode = XmlRead.Code<TaxCategoryCodes>(tax.Text("ID")),
            TaxPercent = tax.Dec("Percent") ?? 0m,
        };
    }

    private static (Party?, Contact?, ElectronicAddress?) Party(XElement? party, List<TaxRegistration> taxes)
    {
        if (party is null)
            return (null, null, null);
        var address = party.El("PostalAddress");
        var result = new Party
        {
            ID = party.El("PartyIdentification").Text("ID"),
            Name = party.El("PartyName").Text("Name") ?? party.El("PartyLegalEntity").Text("RegistrationName"),
            Street = address.Text("StreetName"),
            Street2 = address.Text("AdditionalStreetName"),
            City = address.Text("CityName"),
            Postcode = address.Text("PostalZone"),
            Country = XmlRead.Code<CountryCodes>(address.El("Country").Text("IdentificationCode")),
        };
        var c = party.El("Contact");
        var contact = c is null ? null : new Contact { Name = c.Text("Name"), PhoneNo = c.Text("Telephone"), EmailAddress = c.Text("ElectronicMail") };
        // A VAT scheme gives the VAT ID (BT-31/48), any other scheme the tax number (BT-32).
        foreach (var scheme in party.Els("PartyTaxScheme"))
            if (scheme.Text("CompanyID") is { } no)
                taxes.Add(new TaxRegistration
                {
                    No = no,
                    SchemeID = scheme.El("TaxScheme").Text("ID") == "VAT" ? TaxRegistrationSchemeID.VA : TaxRegistrationSchemeID.FC,
                });
        return (result, contact, XmlRead.Address(party.El("EndpointID")));
    }
}
