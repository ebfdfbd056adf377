/*
 * Checks the ZUGFeRD/XRechnung service mostly by round trip: each test builds a model, writes it
 * with CreateXml and reads it back with Read, so writer and reader are tested together. Model
 * returns one fixed invoice whose three lines cover a discount, a reduced rate, a zero rate and an
 * unknown unit code. Its parameters switch the tax case, customer type, document type and
 * predecessor. Check is tested on its own, and so are UBL input, XML embedded in a PDF, and files
 * that Read must reject with EInvoiceReadException.
 */
using System.Text;
using App.Core.Calculation;
using App.Core.Domain;
using App.Core.EInvoicing;
using App.Core.Validation;
using App.EInvoice;

namespace App.Tests.EInvoice;

public class ZugferdEInvoiceServiceTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own service.
    /// </summary>
    private readonly ZugferdEInvoiceService _service = new();

    /// <summary>
    /// Every call builds new objects, so a test may change the returned model without affecting
    /// other tests.
    /// </summary>
    private static EInvoiceModel Model(TaxCase taxCase = TaxCase.Standard, CustomerType customerType = CustomerType.Business,
        DocumentType type = DocumentType.Invoice, string? predecessor = null)
    {
        var document = new Document
        {
            Type = type, Status = DocumentStatus.Finalized, Number = "RE-2026-0042", Date = new DateOnly(2026, 3, 2),
            ServiceDate = new DateOnly(2026, 2, 27), TaxCase = taxCase, Subject = "Badsanierung", PaymentTermDays = 14,
            Lines =
            [
                new DocumentLine { Position = 1, ShortText = "Fliesen verlegen", LongText = "inkl. Fugen", Quantity = 2, UnitCode = "HUR", UnitPrice = 100m, DiscountPercent = 15m },
                new DocumentLine { Position = 2, ShortText = "Fachbuch", Quantity = 1, UnitCode = "H87", UnitPrice = 20m, VatRate = 7m },
                new DocumentLine { Position = 3, ShortText = "Porto", Quantity = 1, UnitCode = "XYZ", UnitPrice = 5m, VatRate = 0m },
            ],
        };
        // The VAT ID and the IBAN contain spaces here; the read-back expects both without spaces.
        var company = new CompanyProfile
        {
            Name = "Muster Bau GmbH", OwnerName = "Max Muster", Email = "info@muster.de", Phone = "030 123",
            VatId = "DE 123456789", TaxNumber = "12/345/67890",
            Address = new Address { Street = "Hauptstr. 1", PostalCode = "10115", City = "Berlin" },
            BankAccounts = [new BankAccount { Iban = "DE02 1203 0000 0000 2020 51", Bic = "BYLADEM1001", IsDefault = true }],
        };
        // A public-sector buyer gets a reference in Leitweg-ID form, and any other buyer gets an
        // order number. The lower-case country code comes back upper case.
        var customer = new Customer
        {
            Number = "K-7", Type = customerType, CompanyName = "Stadt Beispiel", Email = "rechnung@beispiel.de",
            BuyerReference = customerType == CustomerType.PublicSector ? "991-12345-67" : "PO-4711",
            BillingAddress = new Address { Street = "Rathausplatz 3", PostalCode = "50667", City = "Köln", CountryCode = "de" },
        };
        // The preceding invoice date is set only when a predecessor number is given.
        return new EInvoiceModel(document, DocumentCalculator.Calculate(document), company, customer, predecessor, predecessor is null ? null : new DateOnly(2026, 1, 5));
    }

    [Fact]
    public void CreateXml_then_Read_gives_back_the_invoice()
    {
        var model = Model();

        var invoice = _service.Read(_service.CreateXml(model, EInvoiceSyntax.Zugferd), "rechnung.xml");

        Assert.Equal("RE-2026-0042", invoice.Number);
        Assert.Equal(new DateOnly(2026, 3, 2), invoice.Date);
        // With the Zugferd syntax, the format name read back contains Basic.
        Assert.Contains("Basic", invoice.FormatName);
        Assert.Equal("Muster Bau GmbH", invoice.Seller.Name);
        Assert.Equal("DE123456789", invoice.Seller.VatId);
        Assert.Equal("12/345/67890", invoice.Seller.TaxNumber);
        Assert.Equal(("Stadt Beispiel", "Köln", "DE"), (invoice.Buyer.Name, invoice.Buyer.City, invoice.Buyer.CountryCode));
        Assert.Equal(new DateOnly(2026, 2, 27), invoice.DeliveryDate);
        Assert.Equal(new DateOnly(2026, 3, 16), invoice.DueDate);
        Assert.Equal(["Fliesen verlegen", "Fachbuch", "Porto"], invoice.Lines.Select(l => l.Name));
        var first = invoice.Lines[0];
        // The 15 % discount is folded into the net unit price: 100 becomes 85, and 85 × 2 gives
        // 170.
        Assert.Equal((2m, "HUR", 85m, 170m, "S"), (first.Quantity, first.UnitCode, first.NetUnitPrice, first.LineTotal, first.Category));
        // The unknown unit code XYZ comes back as C62.
        Assert.Equal("C62", invoice.Lines[2].UnitCode);
        // There is one tax group per category and rate: 170 × 19 % = 32.3 and 20 × 7 % = 1.4. The
        // zero-rated line forms its own group in category Z.
        Assert.Equal(["S:19:170:32.3", "S:7:20:1.4", "Z:0:5:0"],
            invoice.Taxes.Select(t => $"{t.Category}:{t.Rate:0.##}:{t.Basis:0.##}:{t.Tax:0.##}"));
        // 32.3 + 1.4 = 33.70 tax on 195 net. The amount due equals the gross of 228.70.
        Assert.Equal((195m, 33.70m, 228.70m, 228.70m), (invoice.NetTotal, invoice.TaxTotal, invoice.GrossTotal, invoice.DuePayable));
        Assert.Equal(("DE02120300000000202051", "BYLADEM1001", "RE-2026-0042"), (invoice.Iban, invoice.Bic, invoice.PaymentReference));
        Assert.Contains("Badsanierung", invoice.Notes);
    }

    [Fact]
    public void XRechnung_addresses_a_public_buyer_by_Leitweg_ID_and_others_by_email()
    {
        // The XML is kept as bytes so that the raw text can be searched and can also be read back.
        var publicXml = _service.CreateXml(Model(customerType: CustomerType.PublicSector), EInvoiceSyntax.XRechnung);
        var text = Encoding.UTF8.GetString(publicXml);
        var invoice = _service.Read(publicXml, "x.xml");
        var business = _service.Read(_service.CreateXml(Model(), EInvoiceSyntax.XRechnung), "x.xml");

        Assert.Contains("urn:xeinkauf.de:kosit:xrechnung_3.0", text);
        // The buyer reference is written as the buyer's electronic address with scheme 0204, the
        // scheme for a Leitweg-ID.
        Assert.Contains("<ram:URIID schemeID=\"0204\">991-12345-67</ram:URIID>", text);
        Assert.Equal("991-12345-67", invoice.BuyerReference);
        Assert.Contains("XRechnung", invoice.FormatName);
        // A business buyer, whose reference is an order number, is addressed by its e-mail
        // instead.
        Assert.Equal("rechnung@beispiel.de", business.Buyer.Email);
        // The seller contact comes from the company profile's e-mail, phone and owner name.
        Assert.Equal(("info@muster.de", "030 123", "Max Muster"), (invoice.Seller.Email, invoice.Seller.Phone, invoice.Seller.ContactName));
    }

    [Fact]
    public void Kleinunternehmer_invoice_is_exempt_with_reason()
    {
        var invoice = _service.Read(_service.CreateXml(Model(TaxCase.Kleinunternehmer), EInvoiceSyntax.Zugferd), "x.xml");

        // For a Kleinunternehmer, all three lines collapse into one exempt group E on the full 195
        // net, whatever rate each line carries, so the gross equals the net.
        var tax = Assert.Single(invoice.Taxes);
        Assert.Equal(("E", 0m, 195m, 0m), (tax.Category, tax.Rate, tax.Basis, tax.Tax));
        Assert.Contains("§ 19", tax.ExemptionReason);
        Assert.All(invoice.Lines, l => Assert.Equal("E", l.Category));
        Assert.Equal(195m, invoice.GrossTotal);
    }

    [Fact]
    public void Cancellation_becomes_a_credit_note_referring_to_its_invoice()
    {
        var invoice = _service.Read(_service.CreateXml(Model(type: DocumentType.Cancellation, predecessor: "RE-2026-0001"), EInvoiceSyntax.Zugferd), "x.xml");

        Assert.Equal("Gutschrift", invoice.TypeName);
        // The predecessor number passed to Model is written as the preceding-invoice reference.
        Assert.Equal(["RE-2026-0001"], invoice.PrecedingInvoices);
        // The credit note carries no due date, even though the model has a 14-day payment term.
        Assert.Null(invoice.DueDate);
    }

    [Fact]
    public void Flat_invoice_is_typed_as_a_standard_invoice()
    {
        var model = Model();
        // Kind is changed on the document held by the model after Model has built it.
        model.Document.Kind = InvoiceKind.Flat;

        Assert.Equal("Rechnung", _service.Read(_service.CreateXml(model, EInvoiceSyntax.Zugferd), "x.xml").TypeName);
    }

    [Fact]
    public void Check_reports_the_missing_fields()
    {
        // Reverse charge together with the removals below is the setup for the seven missing
        // fields expected under XRechnung.
        var model = Model(TaxCase.ReverseCharge);
        model.Company.BankAccounts.Clear();
        model.Company.Email = model.Company.Phone = model.Company.VatId = model.Company.TaxNumber = null;
        model.Customer.Email = model.Customer.VatId = model.Customer.BuyerReference = null;

        var errors = _service.Check(model, EInvoiceSyntax.XRechnung);

        // The errors come in a fixed order, not in the order the fields were cleared.
        // Company.TaxNumber was cleared as well but does not appear in the list.
        Assert.Equal([nameof(CompanyProfile.BankAccounts), nameof(Customer.VatId), nameof(CompanyProfile.VatId),
                nameof(Customer.BuyerReference), nameof(CompanyProfile.Email), nameof(CompanyProfile.Phone), nameof(Customer.Email)],
            errors.Select(e => e.Field));
        // CreateXml checks the model first and throws instead of writing XML for it.
        Assert.Throws<DomainValidationException>(() => _service.CreateXml(model, EInvoiceSyntax.Zugferd));
        model.Document.Type = DocumentType.Offer;
        // For an offer under the Zugferd syntax, only the document type is reported, and none of
        // the fields still missing from above.
        Assert.Equal([nameof(Document.Type)], _service.Check(model, EInvoiceSyntax.Zugferd).Select(e => e.Field));
    }

    [Fact]
    public void Reads_the_xml_attached_to_a_pdf()
    {
        var xml = _service.CreateXml(Model(), EInvoiceSyntax.Zugferd);

        // The XML is embedded in a minimal PDF under the name factur-x.xml.
        var invoice = _service.Read(PdfWithAttachment("factur-x.xml", xml), "rechnung.pdf");

        Assert.Equal("RE-2026-0042", invoice.Number);
        // Read keeps the extracted attachment bytes in Xml exactly as they were written.
        Assert.Equal(xml, invoice.Xml);
    }

    [Fact]
    public void Reads_an_UBL_invoice()
    {
        // A hand-written UBL XRechnung with one line of 4 KGM at 25.00 = 100.00 net, 19 % tax and
        // 119.00 payable. The seller's e-mail is given as an endpoint with scheme EM.
        const string ubl = """
            <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                     xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                     xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
              <cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0</cbc:CustomizationID>
              <cbc:ID>U-1</cbc:ID><cbc:IssueDate>2026-04-01</cbc:IssueDate><cbc:DueDate>2026-04-15</cbc:DueDate>
              <cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode><cbc:DocumentCurrencyCode>EUR</cbc:DocumentCurrencyCode>
              <cbc:BuyerReference>04011000-1234512345-06</cbc:BuyerReference>
              <cac:AccountingSupplierParty><cac:Party><cbc:EndpointID schemeID="EM">a@lief.de</cbc:EndpointID>
                <cac:PostalAddress><cbc:StreetName>Weg 1</cbc:StreetName><cbc:CityName>Bonn</cbc:CityName><cbc:PostalZone>53111</cbc:PostalZone><cac:Country><cbc:IdentificationCode>DE</cbc:IdentificationCode></cac:Country></cac:PostalAddress>
                <cac:PartyTaxScheme><cbc:CompanyID>DE999999999</cbc:CompanyID><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:PartyTaxScheme>
                <cac:PartyLegalEntity><cbc:RegistrationName>Lieferant AG</cbc:RegistrationName></cac:PartyLegalEntity></cac:Party></cac:AccountingSupplierParty>
              <cac:AccountingCustomerParty><cac:Party><cac:PartyName><cbc:Name>Kunde</cbc:Name></cac:PartyName></cac:Party></cac:AccountingCustomerParty>
              <cac:PaymentMeans><cbc:PaymentMeansCode>58</cbc:PaymentMeansCode><cac:PayeeFinancialAccount><cbc:ID>DE02120300000000202051</cbc:ID></cac:PayeeFinancialAccount></cac:PaymentMeans>
              <cac:TaxTotal><cbc:TaxAmount currencyID="EUR">19.00</cbc:TaxAmount>
                <cac:TaxSubtotal><cbc:TaxableAmount currencyID="EUR">100.00</cbc:TaxableAmount><cbc:TaxAmount currencyID="EUR">19.00</cbc:TaxAmount>
                  <cac:TaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent></cac:TaxCategory></cac:TaxSubtotal></cac:TaxTotal>
              <cac:LegalMonetaryTotal><cbc:LineExtensionAmount currencyID="EUR">100.00</cbc:LineExtensionAmount><cbc:TaxExclusiveAmount currencyID="EUR">100.00</cbc:TaxExclusiveAmount>
                <cbc:TaxInclusiveAmount currencyID="EUR">119.00</cbc:TaxInclusiveAmount><cbc:PayableAmount currencyID="EUR">119.00</cbc:PayableAmount></cac:LegalMonetaryTotal>
              <cac:InvoiceLine><cbc:ID>1</cbc:ID><cbc:InvoicedQuantity unitCode="KGM">4</cbc:InvoicedQuantity><cbc:LineExtensionAmount currencyID="EUR">100.00</cbc:LineExtensionAmount>
                <cac:Item><cbc:Name>Zement</cbc:Name><cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent></cac:ClassifiedTaxCategory></cac:Item>
                <cac:Price><cbc:PriceAmount currencyID="EUR">25.00</cbc:PriceAmount></cac:Price></cac:InvoiceLine>
            </Invoice>
            """;

        var invoice = _service.Read(Encoding.UTF8.GetBytes(ubl), "ubl.xml");

        Assert.Equal(("U-1", "XRechnung (UBL)", "Lieferant AG", "DE999999999"), (invoice.Number, invoice.FormatName, invoice.Seller.Name, invoice.Seller.VatId));
        Assert.Equal(("a@lief.de", "04011000-1234512345-06", new DateOnly(2026, 4, 15)), (invoice.Seller.Email, invoice.BuyerReference, invoice.DueDate));
        Assert.Equal(("Zement", 4m, "KGM", 25m), (invoice.Lines[0].Name, invoice.Lines[0].Quantity, invoice.Lines[0].UnitCode, invoice.Lines[0].NetUnitPrice));
        Assert.Equal((19m, 119m, "DE02120300000000202051"), (invoice.TaxTotal, invoice.DuePayable, invoice.Iban));
    }

    /// <summary>
    /// Each input is unusable in a different way: plain text, well-formed XML that is no invoice, a
    /// truncated CII document, a file that only starts like a PDF, and a PDF whose only attachment
    /// is three bytes of non-XML.
    /// </summary>
    public static TheoryData<byte[]> BrokenFiles => new()
    {
        Encoding.UTF8.GetBytes("Rechnung als Text"),
        Encoding.UTF8.GetBytes("<order><id>1</id></order>"),
        Encoding.UTF8.GetBytes("<rsm:CrossIndustryInvoice xmlns:rsm=\"urn:x\"><rsm:ExchangedDocument>"),
        Encoding.UTF8.GetBytes("%PDF-1.4 kaputt"),
        PdfWithAttachment("bild.png", [1, 2, 3]),
    };

    [Theory]
    [MemberData(nameof(BrokenFiles))]
    public void A_file_without_a_readable_e_invoice_throws(byte[] content)
    {
        Assert.Throws<EInvoiceReadException>(() => _service.Read(content, "datei"));
    }

    /// <summary>A one-page PDF whose catalog lists one embedded file.</summary>
    private static byte[] PdfWithAttachment(string name, byte[] file)
    {
        // Latin1 maps each character to one byte, so stream positions are the byte offsets the
        // xref table needs.
        var pdf = new MemoryStream();
        var offsets = new List<long>();
        void Write(string s) => pdf.Write(Encoding.Latin1.GetBytes(s));
        // Obj numbers objects in the order they are written and records where each one starts.
        void Obj(string body) { offsets.Add(pdf.Position); Write($"{offsets.Count} 0 obj\n{body}\nendobj\n"); }
        Write("%PDF-1.7\n");
        // The object references must match the write order: catalog 1, pages 2, page 3, file
        // specification 4 and embedded file 5.
        Obj($"<< /Type /Catalog /Pages 2 0 R /Names << /EmbeddedFiles << /Names [({name}) 4 0 R] >> >> >>");
        Obj("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        Obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>");
        Obj($"<< /Type /Filespec /F ({name}) /UF ({name}) /EF << /F 5 0 R >> >>");
        // Object 5 is written by hand so that its stream can hold the file bytes copied as they
        // are, not passed through a string.
        offsets.Add(pdf.Position);
        Write($"5 0 obj\n<< /Type /EmbeddedFile /Length {file.Length} >>\nstream\n");
        pdf.Write(file);
        Write("\nendstream\nendobj\n");
        var xref = pdf.Position;
        // Each xref entry is exactly 20 bytes: a 10-digit offset, generation 00000, n, a space and
        // a newline. Entry 0 is the free head of the list, which is why there are six entries for
        // five objects.
        Write($"xref\n0 6\n0000000000 65535 f \n{string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n"))}");
        // startxref gives the byte position of the xref keyword, captured before the table was
        // written.
        Write($"trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }
}
