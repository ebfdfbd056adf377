/*
 * Turns the raw bytes of a received invoice into a ReceivedInvoice. Read first recognises a PDF by
 * its "%PDF-" header and lets ExtractXml pull out the attachment; any other input is taken as XML
 * as it stands. A quick check for a leading '<' and a DTD-prohibiting read of the root element
 * admit only UBL or CII roots. Only then does InvoiceDescriptor.Load parse the bytes, and Map
 * flattens the result with help from Party, FormatName, TypeName and ToDate. Read and ExtractXml
 * report failures as EInvoiceReadException, with either the no-e-invoice or the unreadable text.
 */
using System.Globalization;
using App.Core.EInvoicing;
using App.EInvoice.Resources;
using s2industries.ZUGFeRD;
using UglyToad.PdfPig;

namespace App.EInvoice;

// Reads a received e-invoice with the ZUGFeRD .NET library: Factur-X/ZUGFeRD, XRechnung
// and plain UBL XML all come back as an InvoiceDescriptor. A PDF is searched for its embedded
// invoice XML first. Both map onto the same domain model.
internal static class EInvoiceReader
{
    // Known attachment names, tried in order before any *.xml entry (XRechnung calls it xrechnung.xml).
    private static readonly string[] KnownAttachmentNames = ["factur-x.xml", "zugferd-invoice.xml", "ZUGFeRD-invoice.xml", "xrechnung.xml"];

    public static ReceivedInvoice Read(byte[] content)
    {
        var fromPdf = IsPdf(content);
        // The flag is kept because FormatName needs it later, and the XML bytes chosen here become
        // ReceivedInvoice.Xml.
        var xml = fromPdf ? ExtractXml(content) : content;

        // Only the first 200 bytes are checked, so non-XML input is rejected cheaply; empty
        // content gives an empty head and fails here.
        if (!LooksLikeXml(xml))
        {
            throw new EInvoiceReadException(EInvoiceTexts.Read_NoEInvoice);
        }

        // A null root name, from malformed XML or a prolog with no element, is treated like a
        // non-invoice rather than as unreadable.
        var root = RootName(xml) ?? throw new EInvoiceReadException(EInvoiceTexts.Read_NoEInvoice);
        var isUbl = root is "Invoice" or "CreditNote";

        // Any other root, such as an order document, is rejected before the library ever sees it.
        if (!isUbl && root is not "CrossIndustryInvoice" and not "CrossIndustryDocument")
        {
            throw new EInvoiceReadException(EInvoiceTexts.Read_NoEInvoice);
        }

        InvoiceDescriptor descriptor;
        // Any exception from the library is wrapped as Unreadable with the original kept as inner
        // exception, so callers deal with one exception type.
        try
        {
            using var stream = new MemoryStream(xml);
            descriptor = InvoiceDescriptor.Load(stream);
        }
        catch (Exception exception)
        {
            throw new EInvoiceReadException(EInvoiceTexts.Read_Unreadable, exception);
        }

        return Map(descriptor, xml, isUbl, fromPdf);
    }

    private static ReceivedInvoice Map(InvoiceDescriptor d, byte[] xml, bool isUbl, bool fromPdf)
    {
        var bank = d.CreditorBankAccounts.FirstOrDefault();
        // Prefers the first payment term that has a due date, then falls back to the first term at
        // all; with no terms this is null and DueDate stays null.
        var payment = d.PaymentTerms.FirstOrDefault(t => t.DueDate is not null) ?? d.PaymentTerms.FirstOrDefault();

        // Line items with neither an ID nor a name are dropped. A missing line total is computed
        // from quantity and net price, rounded to two places away from zero, so 3 × 0.125 = 0.375
        // gives 0.38. Missing line, allowance, charge and due totals become 0, while net, tax,
        // gross and prepaid pass through as given. PaymentTerms joins the non-blank descriptions
        // with newlines and is null when none remain.
        return new ReceivedInvoice
        {
            FormatName = FormatName(d, isUbl, fromPdf),
            Number = d.InvoiceNo ?? "",
            Date = ToDate(d.InvoiceDate),
            TypeName = TypeName(d.Type),
            Currency = d.Currency.ToString(),
            Seller = Party(d.Seller, d.SellerContact, d.SellerTaxRegistration, d.SellerElectronicAddress),
            Buyer = Party(d.Buyer, d.BuyerContact, d.BuyerTaxRegistration, d.BuyerElectronicAddress),
            BuyerReference = d.ReferenceOrderNo,
            DeliveryDate = ToDate(d.ActualDeliveryDate),
            PeriodStart = ToDate(d.BillingPeriodStart),
            PeriodEnd = ToDate(d.BillingPeriodEnd),
            Lines = d.TradeLineItems
                .Where(l => l.AssociatedDocument?.LineID is not null || l.Name is not null)
                .Select(l => new ReceivedLine(
                    l.AssociatedDocument?.LineID ?? "",
                    l.Name ?? "",
                    l.Description,
                    l.BilledQuantity,
                    l.UnitCode?.ToString(),
                    l.NetUnitPrice,
                    l.LineTotalAmount ?? Math.Round(l.BilledQuantity * l.NetUnitPrice, 2, MidpointRounding.AwayFromZero),
                    l.TaxPercent,
                    l.TaxCategoryCode?.ToString() ?? ""))
                .ToList(),
            Taxes = d.Taxes.Select(t => new ReceivedTax(t.CategoryCode?.ToString() ?? "", t.Percent, t.BasisAmount, t.TaxAmount, t.ExemptionReason)).ToList(),
            LineTotal = d.LineTotalAmount ?? 0m,
            AllowanceTotal = d.AllowanceTotalAmount ?? 0m,
            ChargeTotal = d.ChargeTotalAmount ?? 0m,
            NetTotal = d.TaxBasisAmount,
            TaxTotal = d.TaxTotalAmount,
            GrossTotal = d.GrandTotalAmount,
            PrepaidAmount = d.TotalPrepaidAmount,
            DuePayable = d.DuePayableAmount ?? 0m,
            DueDate = ToDate(payment?.DueDate),
            PaymentTerms = string.Join("\n", d.PaymentTerms.Select(t => t.Description).Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } terms ? terms : null,
            Iban = bank?.IBAN,
            Bic = bank?.BIC,
            PaymentReference = d.PaymentReference,
            Notes = d.Notes.Select(n => n.Content).Where(s => !string.IsNullOrWhiteSpace(s)).ToList(),
            PrecedingInvoices = d.GetInvoiceReferencedDocuments().Select(r => r.ID).Where(s => !string.IsNullOrWhiteSpace(s)).ToList(),
            Xml = xml,
        };
    }

    private static ReceivedParty Party(Party? party, Contact? contact, List<TaxRegistration> taxes, ElectronicAddress? address)
    {
        // Only the first VA entry counts as the VAT ID and the first FC entry as the tax number;
        // further entries are ignored.
        var vatId = taxes.FirstOrDefault(t => t.SchemeID == TaxRegistrationSchemeID.VA)?.No;
        var taxNumber = taxes.FirstOrDefault(t => t.SchemeID == TaxRegistrationSchemeID.FC)?.No;
        // The contact's email wins; the electronic address is used only when its scheme is EM, so
        // other address kinds never land in the email field.
        var email = contact?.EmailAddress ?? (address?.ElectronicAddressSchemeID == ElectronicAddressSchemeIdentifiers.EM ? address.Address : null);
        return new ReceivedParty(
            party?.Name ?? "",
            party?.Street,
            party?.Postcode,
            party?.City,
            party?.Country?.ToString(),
            vatId,
            taxNumber,
            email,
            contact?.PhoneNo,
            contact?.Name);
    }

    private static string FormatName(InvoiceDescriptor d, bool isUbl, bool fromPdf)
    {
        // XRechnung is checked first, so an XRechnung in either syntax gets an XRechnung label,
        // and isUbl picks the syntax variant.
        if (d.Profile is Profile.XRechnung1 or Profile.XRechnung)
        {
            return isUbl ? EInvoiceTexts.Format_XRechnungUbl : EInvoiceTexts.Format_XRechnung;
        }

        // Any other UBL document gets the generic UBL label whatever its profile.
        if (isUbl)
        {
            return EInvoiceTexts.Format_Ubl;
        }

        var profile = d.Profile switch
        {
            Profile.Extended => "Extended",
            Profile.EN16931 => "EN 16931",
            Profile.BasicWL => "Basic WL",
            Profile.Basic => "Basic",
            Profile.Minimum => "Minimum",
            _ => d.Profile.ToString(),
        };
        return string.Format(CultureInfo.InvariantCulture, EInvoiceTexts.Format_Zugferd, profile);
    }

    /// <summary>
    /// Unlisted types are shown by their numeric enum value through Type_Other.
    /// </summary>
    private static string TypeName(InvoiceType type) => type switch
    {
        InvoiceType.Invoice => EInvoiceTexts.Type_Invoice,
        InvoiceType.CorrectionInvoice => EInvoiceTexts.Type_Correction,
        InvoiceType.CreditNote => EInvoiceTexts.Type_CreditNote,
        InvoiceType.PartialInvoice => EInvoiceTexts.Type_PartialInvoice,
        InvoiceType.PrepaymentInvoice => EInvoiceTexts.Type_PrepaymentInvoice,
        InvoiceType.SelfBilledInvoice => EInvoiceTexts.Type_SelfBilledInvoice,
        InvoiceType.PartialConstructionInvoice => EInvoiceTexts.Type_PartialConstructionInvoice,
        InvoiceType.PartialFinalConstructionInvoice => EInvoiceTexts.Type_PartialFinalConstructionInvoice,
        _ => string.Format(CultureInfo.InvariantCulture, EInvoiceTexts.Type_Other, (int)type),
    };

    // Pulls the embedded invoice XML out of a Factur-X/ZUGFeRD PDF.
    private static byte[] ExtractXml(byte[] pdf)
    {
        try
        {
            using var document = PdfDocument.Open(pdf);
            if (!document.Advanced.TryGetEmbeddedFiles(out var files) || files.Count == 0)
            {
                throw new EInvoiceReadException(EInvoiceTexts.Read_NoEInvoice);
            }

            // A known name is matched case-insensitively against either Name or FileSpecification
            // first; otherwise the first entry whose FileSpecification, or Name when that is null,
            // ends in ".xml" is taken.
            var attachment =
                files.FirstOrDefault(f => KnownAttachmentNames.Any(n => IsName(f.Name, n) || IsName(f.FileSpecification, n)))
                ?? files.FirstOrDefault(f => (f.FileSpecification ?? f.Name).EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                ?? throw new EInvoiceReadException(EInvoiceTexts.Read_NoEInvoice);
            return attachment.Bytes.ToArray();
        }
        catch (EInvoiceReadException)
        {
            // Rethrown as is so the general catch below does not turn a missing attachment into
            // Unreadable.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure while opening or reading the PDF is reported as Unreadable.
            throw new EInvoiceReadException(EInvoiceTexts.Read_Unreadable, exception);
        }
    }

    /// <summary>
    /// A null value never equals a name, so entries without that field simply fail to match.
    /// </summary>
    private static bool IsName(string? value, string name) => string.Equals(value, name, StringComparison.OrdinalIgnoreCase);

    // Def Reading XML: never resolve external entities.
    private static string? RootName(byte[] xml)
    {
        try
        {
            // With DTD processing prohibited, a DOCTYPE raises XmlException, which returns null
            // and so rejects the document.
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
            using var stream = new MemoryStream(xml);
            using var reader = System.Xml.XmlReader.Create(stream, settings);
            // MoveToContent skips the declaration, comments and whitespace; LocalName drops any
            // prefix, so "ubl:Invoice" still yields "Invoice".
            return reader.MoveToContent() == System.Xml.XmlNodeType.Element ? reader.LocalName : null;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// The length check guarantees five bytes exist before the header is decoded.
    /// </summary>
    private static bool IsPdf(byte[] content) => content.Length > 4 && System.Text.Encoding.ASCII.GetString(content, 0, 5) == "%PDF-";

    private static bool LooksLikeXml(byte[] content)
    {
        var head = System.Text.Encoding.UTF8.GetString(content, 0, Math.Min(content.Length, 200));
        // U+FEFF is trimmed because UTF-8 decoding keeps a byte order mark as that character.
        return head.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<');
    }

    /// <summary>
    /// Any time of day is discarded; a null input stays null.
    /// </summary>
    private static DateOnly? ToDate(DateTime? value) => value is { } d ? DateOnly.FromDateTime(d) : null;
}
