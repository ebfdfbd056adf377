/*
 * Turns an invoice model into ZUGFeRD or XRechnung XML, and hands received files to
 * EInvoiceReader. Check gathers validation errors without throwing. CreateXml runs Check, throws
 * when any error is found, then has Build fill an InvoiceDescriptor from the document, totals,
 * company and customer, and saves it as version 2.3 in the profile that matches the syntax. Build
 * uses small helpers to map tax cases, categories, countries and dates onto the library's types.
 * BuyerElectronicAddress is used by both Check and Build, so the rule that is checked is the same
 * rule that is written.
 */
using System.Globalization;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.EInvoicing;
using App.Core.Resources;
using App.Core.Validation;
using App.EInvoice;
using App.EInvoice.Resources;
using s2industries.ZUGFeRD;

namespace App.EInvoice;

/// <summary>
/// Building, reading and checking ZUGFeRD/Factur-X e-invoices.
/// Two syntaxes: ZUGFeRD 2.3 (Basic profile) or XRechnung (public sector).
/// Building rests on the s2industries.ZUGFeRD library.
/// </summary>
public sealed class ZugferdEInvoiceService : IEInvoiceService
{
    /// <summary>BT-23 in XRechnung.</summary>
    private const string BusinessProcess = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";

    /// <summary>
    /// Returns an empty list when every rule passes. Errors accumulate so the caller sees them all
    /// at once; the only exception is a document that is not invoice-like, which returns with a
    /// single error.
    /// </summary>
    public IReadOnlyList<ValidationError> Check(EInvoiceModel model, EInvoiceSyntax syntax)
    {
        var errors = new List<ValidationError>();
        var document = model.Document;
        var company = model.Company;
        var customer = model.Customer;

        // The remaining rules only apply to invoices, so a non-invoice stops here and its other
        // fields are never checked.
        if (!document.IsInvoiceLike)
        {
            errors.Add(new ValidationError(nameof(Document.Type), EInvoiceTexts.Check_NotAnInvoice));
            return errors;
        }

        // Applies to both syntaxes. A null DefaultBankAccount also counts as a missing IBAN
        // because of the ?. access.
        if (string.IsNullOrEmpty(company.DefaultBankAccount?.Iban))
            errors.Add(new ValidationError(nameof(CompanyProfile.BankAccounts), EInvoiceTexts.Check_IbanMissing));

        if (document.TaxCase == TaxCase.ReverseCharge)
        {
            // BT-48 (buyer VAT ID) is mandated explicitly in CIUS-DE for the RC reasons.
            if (string.IsNullOrWhiteSpace(customer.VatId))
                errors.Add(new ValidationError(nameof(Customer.VatId), EInvoiceTexts.Check_BuyerVatIdMissing));

            // Either a VAT ID or a tax number is enough for the seller. When both are missing, the
            // error is filed under VatId.
            if (string.IsNullOrWhiteSpace(company.VatId) && string.IsNullOrWhiteSpace(company.TaxNumber))
                errors.Add(new ValidationError(nameof(CompanyProfile.VatId), EInvoiceTexts.Check_SellerVatIdMissing));
        }

        // XRechnung additionally requires a buyer reference, a seller email and phone, and some
        // buyer electronic address.
        if (syntax == EInvoiceSyntax.XRechnung)
        {
            if (string.IsNullOrWhiteSpace(customer.BuyerReference))
                errors.Add(new ValidationError(nameof(Customer.BuyerReference), EInvoiceTexts.Check_BuyerReferenceMissing));
            if (string.IsNullOrWhiteSpace(company.Email))
                errors.Add(new ValidationError(nameof(CompanyProfile.Email), EInvoiceTexts.Check_SellerEmailMissing));
            if (string.IsNullOrWhiteSpace(company.Phone))
                errors.Add(new ValidationError(nameof(CompanyProfile.Phone), EInvoiceTexts.Check_SellerPhoneMissing));
            // For a public-sector customer with a buyer reference, that reference satisfies this
            // rule; otherwise the customer email is needed.
            if (BuyerElectronicAddress(customer) is null)
                errors.Add(new ValidationError(nameof(Customer.Email), EInvoiceTexts.Check_BuyerAddressMissing));
        }

        return errors;
    }

    public byte[] CreateXml(EInvoiceModel model, EInvoiceSyntax syntax)
    {
        // Checks with the same syntax that is used for saving. Every error is thrown together in
        // one DomainValidationException.
        var errors = Check(model, syntax);
        if (errors.Count > 0)
            throw new DomainValidationException(errors);

        var descriptor = Build(model, syntax);

        using var xmlStream = new MemoryStream();
        // The version is fixed at 2.3; only the profile depends on the syntax.
        descriptor.Save(xmlStream, ZUGFeRDVersion.Version23,
            syntax == EInvoiceSyntax.XRechnung ? Profile.XRechnung : Profile.Basic);
        // ToArray copies the written bytes, so the result stays valid after the using disposes the
        // stream.
        return xmlStream.ToArray();
    }

    /// <summary>
    /// Only the content is passed to the reader.
    /// </summary>
    public ReceivedInvoice Read(byte[] content, string fileName) => EInvoiceReader.Read(content);

    /// <summary>
    /// Fills the descriptor in this order: header, notes, references, seller, buyer, delivery
    /// dates, lines, VAT breakdown, totals, payment.
    /// </summary>
    private static InvoiceDescriptor Build(EInvoiceModel model, EInvoiceSyntax syntax)
    {
        var document = model.Document;
        var totals = model.Totals;
        var company = model.Company;
        var customer = model.Customer;

        // Check does not test for a number, so a model can pass Check and still fail here with
        // InvalidOperationException.
        var number = document.Number ?? throw new InvalidOperationException("Only finalized documents have an e-invoice.");

        // The document date becomes midnight through ToDateTime, and the currency is always EUR.
        var descriptor = InvoiceDescriptor.CreateInvoice(number, ToDateTime(document.Date), CurrencyCodes.EUR);
        // A credit memo always becomes a credit note. The Standard, Flat and Final kinds bill the
        // whole order and become a plain invoice; every other kind is sent as a partial invoice.
        descriptor.Type = document.Type switch
        {
            DocumentType.Cancellation => InvoiceType.CreditNote,
            _ => document.Kind is InvoiceKind.Final or InvoiceKind.Standard or InvoiceKind.Flat ? InvoiceType.Invoice : InvoiceType.PartialInvoice,
        };

        if (syntax == EInvoiceSyntax.XRechnung)
            descriptor.BusinessProcess = BusinessProcess;

        // The subject and the deductions go in as free text.
        if (!string.IsNullOrWhiteSpace(document.Subject))
            descriptor.AddNote(document.Subject);

        if (document.Deductions.Count > 0)
        {
            var culture = DocumentPlaceholders.DocumentCulture;
            // Grouping by number and date merges several entries from one preceding invoice. For
            // example, two entries for the same number and date with nets 100.00 and 50.00 become
            // a single text entry showing 150.00 net. Groups are sorted by date, then ordinally by
            // number.
            descriptor.AddNote(DocumentTexts.Final_DeductionsTitle + ": " + string.Join("; ", document.Deductions
                .GroupBy(x => (x.Number, x.Date))
                .OrderBy(g => g.Key.Date)
                .ThenBy(g => g.Key.Number, StringComparer.Ordinal)
                .Select(g => $"{g.Key.Number} vom {g.Key.Date.ToString("dd.MM.yyyy", culture)}: "
                             + $"{g.Sum(x => x.Net).ToString("0.00", culture)} € netto, "
                             + $"{g.Sum(x => x.Tax).ToString("0.00", culture)} € USt.")));
        }

        // BG-3: link to preceding invoices (BT-25/BT-26).
        if (model.ReplacesNumber is not null)
            descriptor.AddInvoiceReferencedDocument(model.ReplacesNumber, model.ReplacesDate is { } d ? ToDateTime(d) : null);
        // A cancellation with a known predecessor gets both a cancellation note and a BG-3
        // reference. If ReplacesNumber is also set, the descriptor carries two references.
        if (document.Type == DocumentType.Cancellation && model.PredecessorNumber is not null)
        {
            descriptor.AddNote(DocumentTexts.Notice_Cancellation);
            descriptor.AddInvoiceReferencedDocument(model.PredecessorNumber,
                model.PredecessorDate is { } d ? ToDateTime(d) : null);
        }

        var sellerAddress = company.Address;
        // Without a VAT ID the tax number doubles as seller ID.
        descriptor.SetSeller(
            company.Name, sellerAddress.PostalCode, sellerAddress.City, sellerAddress.Street,
            Country(sellerAddress.CountryCode),
            string.IsNullOrWhiteSpace(company.VatId) ? company.TaxNumber : null);
        // The address addition goes into Street2 only when it is not blank.
        if (!string.IsNullOrWhiteSpace(sellerAddress.Addition))
            descriptor.Seller.Street2 = sellerAddress.Addition;
        // When OwnerName is null, the company name is the contact name. Email and phone may be
        // empty here under Basic, because Check only requires them for XRechnung.
        descriptor.SetSellerContact(company.OwnerName ?? company.Name, string.Empty, company.Email, company.Phone, string.Empty);
        if (!string.IsNullOrWhiteSpace(company.Email))
            descriptor.SetSellerElectronicAddress(company.Email, ElectronicAddressSchemeIdentifiers.EM);
        // VAT ID (BT-31) and tax number (BT-32).
        if (!string.IsNullOrWhiteSpace(company.VatId))
            descriptor.AddSellerTaxRegistration(company.VatId.Replace(" ", ""), TaxRegistrationSchemeID.VA);
        // When both are present, the VAT ID (spaces removed) and the tax number (unchanged) are
        // both registered.
        if (!string.IsNullOrWhiteSpace(company.TaxNumber))
            descriptor.AddSellerTaxRegistration(company.TaxNumber, TaxRegistrationSchemeID.FC);

        var buyerAddress = customer.BillingAddress;
        // The customer number serves as the buyer ID.
        descriptor.SetBuyer(
            customer.DisplayName, buyerAddress.PostalCode, buyerAddress.City, buyerAddress.Street,
            Country(buyerAddress.CountryCode), customer.Number);
        if (!string.IsNullOrWhiteSpace(buyerAddress.Addition))
            descriptor.Buyer.Street2 = buyerAddress.Addition;
        if (!string.IsNullOrWhiteSpace(customer.VatId))
            descriptor.AddBuyerTaxRegistration(customer.VatId.Replace(" ", ""), TaxRegistrationSchemeID.VA);
        // BT-49: buyer electronic address.
        if (BuyerElectronicAddress(customer) is (var scheme, var address))
            descriptor.SetBuyerElectronicAddress(address, scheme);
        // The buyer reference is also written as ReferenceOrderNo. For public-sector customers
        // this is the same value used as the electronic address above.
        if (!string.IsNullOrWhiteSpace(customer.BuyerReference))
            descriptor.ReferenceOrderNo = customer.BuyerReference;

        // A billing period needs both ends; the end date also becomes the delivery date. If only
        // one end is set, the delivery date falls back to the service date, then to the document
        // date.
        if (document.ServicePeriodStart is { } start && document.ServicePeriodEnd is { } end)
        {
            descriptor.BillingPeriodStart = ToDateTime(start);
            descriptor.BillingPeriodEnd = ToDateTime(end);
            descriptor.ActualDeliveryDate = ToDateTime(end);
        }
        else
        {
            descriptor.ActualDeliveryDate = ToDateTime(document.ServiceDate ?? document.Date);
        }

        // Only billable lines, ordered by position; a discount goes in as a
        // line allowance (BT-136/137).
        foreach (var line in document.Lines.Where(line => line.IsBillable).OrderBy(line => line.Position))
        {
            // Both the category and the rate come from the document tax case combined with the
            // line rate, so the rate written can differ from line.VatRate.
            var category = DocumentCalculator.CategoryFor(document.TaxCase, line.VatRate);
            var rate = DocumentCalculator.EffectiveRate(document.TaxCase, line.VatRate);
            // The unit code is matched case-insensitively against the library's enum names. A null
            // or unknown code becomes C62.
            var quantityCode = Enum.TryParse(line.UnitCode, ignoreCase: true, out QuantityCodes parsed) ? parsed : QuantityCodes.C62; // ... else piece
            var hasDiscount = line.DiscountPercent != 0;
            // Example: UnitPrice 200 with DiscountPercent 10 gives 200 × 0.9 = 180 as the net
            // price, 200 as the gross price, and a per-unit allowance of 20 below. No rounding is
            // done here.
            var effectiveUnitPrice = hasDiscount ? line.UnitPrice * (1 - line.DiscountPercent / 100m) : line.UnitPrice;
            var item = descriptor.AddTradeLineItem(
                line.Position.ToString(CultureInfo.InvariantCulture),
                line.ShortText,
                effectiveUnitPrice,
                quantityCode,
                string.IsNullOrWhiteSpace(line.LongText) ? null : line.LongText,
                null,
                hasDiscount ? line.UnitPrice : null, // BT-148 with BR-27 (no negative net price)
                line.Quantity,
                DocumentCalculator.LineNet(line), // raw position amount
                TaxTypes.VAT,
                Category(category),
                rate);
            // The allowance base is the undiscounted unit price, and its amount is the per-unit
            // difference from the effective price.
            if (hasDiscount) // BG-27 carries the discount as an absolute amount (BT-136/137).
                item.AddTradeAllowance(CurrencyCodes.EUR, line.UnitPrice, line.UnitPrice - effectiveUnitPrice,
                    EInvoiceTexts.Allowance_Discount);
        }

        // Discounts on the invoice level (BG-20) per VAT category, CategoryCode
        // from the breakdown.
        foreach (var vat in totals.Breakdown)
        {
            // Adds one document-level allowance for each breakdown entry with a non-zero discount,
            // passing vat.Discount unchanged together with that entry's category and rate.
            if (vat.Discount != 0)
                descriptor.AddTradeAllowance(null,
                    CurrencyCodes.EUR,
                    vat.Discount,
                    EInvoiceTexts.Allowance_Discount,
                    TaxTypes.VAT,
                    Category(vat.Category),
                    vat.Rate,
                    AllowanceReasonCodes.FC);

            // BT-120/BT-121: exemption reason and code for the tax case.
            var (exemptionCode, exemptionText) = Exemption(document.TaxCase);

            // Each breakdown entry becomes one tax entry. The exemption comes from the
            // document-wide tax case, so every entry gets the same code and text; for the default
            // case both are null.
            descriptor.AddApplicableTradeTax(
                vat.Net,
                vat.Rate,
                vat.Tax,
                TaxTypes.VAT,
                Category(vat.Category),
                null,
                exemptionCode,
                exemptionText);
        }

        // Arguments are positional. The zero is the charge total, since Build never adds charges.
        // The prepaid and due amounts come from the deducted and remaining gross.
        descriptor.SetTotals(
            totals.NetBeforeDiscount,
            0m,
            totals.Discount,
            totals.Net,
            totals.Tax,
            totals.Gross,
            totals.DeductedGross,
            totals.RemainingGross);

        // The invoice number doubles as the payment reference.
        descriptor.PaymentReference = number;
        descriptor.SetPaymentMeans(PaymentMeansTypeCodes.SEPACreditTransfer,
            EInvoiceTexts.PaymentMeans_Transfer);
        // When Build is reached through CreateXml, Check has already required an IBAN. Spaces are
        // stripped from the IBAN, and a blank BIC is passed as null.
        if (company.DefaultBankAccount is { } bank)
        {
            descriptor.AddCreditorFinancialAccount(
                bank.Iban.Replace(" ", ""),
                string.IsNullOrWhiteSpace(bank.Bic) ? null : bank.Bic,
                null,
                null,
                bank.BankName,
                company.Name);
        }

        // Payment terms (BT-20): due date plus, if applicable, cash discount
        // on the remaining amount.
        if (document.Type == DocumentType.Invoice)
        {
            // Only documents of type Invoice get payment terms, so cancellations get none. Zero
            // payment days give the immediate-payment text; otherwise the text carries the due
            // date formatted in the document culture.
            var paymentTerms = document.PaymentTermDays == 0
                ? DocumentTexts.Notice_PaymentImmediately
                : string.Format(DocumentPlaceholders.DocumentCulture, DocumentTexts.Notice_PaymentTerm, document.DueDate.ToString("dd.MM.yyyy", DocumentPlaceholders.DocumentCulture));

            var culture = DocumentPlaceholders.DocumentCulture;
            // A cash discount is only added when both the days and the percent are set.
            if (document.CashDiscountDays is { } cashDays && document.CashDiscountPercent is { } cashPercent)
            {
                // XRechnung: the cash discount goes as a separate, structured
                // payment term on the remaining amount.
                if (syntax == EInvoiceSyntax.XRechnung)
                {
                    descriptor.AddTradePaymentTerms(paymentTerms, ToDateTime(document.DueDate));
                    // XRechnung gets a structured Skonto term whose base amount is RemainingGross.
                    descriptor.AddTradePaymentTerms("Skonto", null, PaymentTermsType.Skonto, cashDays, cashPercent, totals.RemainingGross, null, null);
                    // This return ends Build early, and nothing is lost because payment terms are
                    // the last step. It keeps the plain term below from being added a second
                    // time, since the first AddTradePaymentTerms call above already added it.
                    return descriptor;
                }

                // Example: RemainingGross 1190.00 at 2 percent gives Round(23.80) = 23.80. The
                // discount deadline is the document date plus cashDays, not the due date.
                var discountAmount = DocumentCalculator.Round(totals.RemainingGross * cashPercent / 100m);
                paymentTerms += " " + string.Format(culture, DocumentTexts.Notice_CashDiscount,
                    document.Date.AddDays(cashDays).ToString("dd.MM.yyyy", culture),
                    cashPercent.ToString("0.##", culture),
                    discountAmount.ToString("#,##0.00 €", culture));
            }

            // Without a cash discount, or outside XRechnung, exactly one free-text term with the
            // due date is added.
            descriptor.AddTradePaymentTerms(paymentTerms, ToDateTime(document.DueDate));
        }

        return descriptor;
    }

    /// <summary>
    /// Returns null when neither a public-sector buyer reference nor an email is present. The
    /// chosen value is trimmed.
    /// </summary>
    private static (ElectronicAddressSchemeIdentifiers Scheme, string Address)? BuyerElectronicAddress(Customer customer) =>
        customer.Type == CustomerType.PublicSector && !string.IsNullOrWhiteSpace(customer.BuyerReference)
            ? (ElectronicAddressSchemeIdentifiers.PublicAuthorityID, customer.BuyerReference.Trim()) // EAS 0204: Leitweg ID
            : !string.IsNullOrWhiteSpace(customer.Email)
                ? (ElectronicAddressSchemeIdentifiers.EM, customer.Email.Trim())
                : null;

    /// <summary>
    /// Only reverse charge gets a code; Kleinunternehmer and tax-free cases carry only a text.
    /// </summary>
    private static (TaxExemptionReasonCodes? Code, string Text) Exemption(TaxCase taxCase) => taxCase switch
    {
        TaxCase.Kleinunternehmer => (null, EInvoiceTexts.Exemption_Kleinunternehmer),
        TaxCase.ReverseCharge => (TaxExemptionReasonCodes.Vatex_EU_AE, EInvoiceTexts.Exemption_ReverseCharge),
        TaxCase.TaxFree => (null, EInvoiceTexts.Exemption_TaxFree),
        _ => (null, null),
    };

    /// <summary>
    /// An unmapped category throws ArgumentOutOfRangeException, which aborts Build and therefore
    /// CreateXml.
    /// </summary>
    private static TaxCategoryCodes Category(TaxCategory category) => category switch
    {
        TaxCategory.Standard => TaxCategoryCodes.S,
        TaxCategory.ZeroRated => TaxCategoryCodes.Z,
        TaxCategory.ReverseCharge => TaxCategoryCodes.AE,
        TaxCategory.Exempt => TaxCategoryCodes.E,
        _ => throw new ArgumentOutOfRangeException(nameof(category)),
    };

    /// <summary>
    /// A blank code defaults to DE. Other codes are trimmed and upper-cased before parsing, so " at
    /// " becomes AT. Anything unparsable becomes ZZ.
    /// </summary>
    private static CountryCodes Country(string? code) =>
        Enum.TryParse(string.IsNullOrWhiteSpace(code) ? "DE" : code.Trim().ToUpperInvariant(), out CountryCodes parsed)
            ? parsed
            : CountryCodes.ZZ;

    /// <summary>
    /// Uses midnight with an unspecified DateTimeKind, so no time-zone shift is applied.
    /// </summary>
    private static DateTime ToDateTime(DateOnly date) => date.ToDateTime(TimeOnly.MinValue);
}
