/*
 * Renders documents with the QuestPDF renderer and reads the PDFs back with PdfPig to check their
 * text, images, attachments and metadata. Model builds a finalised or draft document with priced
 * lines and runs DocumentCalculator.Apply for its totals. It then wraps the document in a render
 * model with the company from Company, and tests change that model or its document before
 * rendering. Text and ImageCount read the output, and Text is also used by the document flow
 * tests. GiroCodeTests checks the payment QR payload on its own.
 */
using System.Text;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Documents;
using UglyToad.PdfPig;

namespace App.Tests.Documents;

public class DocumentRendererTests
{
    private readonly QuestPdfDocumentRenderer _renderer = new();

    /// <summary>
    /// Also used outside this class; without a bank account the company has an empty account list.
    /// </summary>
    internal static CompanyProfile Company(bool withBank) => new()
    {
        Name = "Malerbetrieb Kranz",
        Address = new Address { Street = "Hauptstr. 1", PostalCode = "12345", City = "Musterstadt" },
        TaxNumber = "12/345/67890",
        BankAccounts = withBank ? [new BankAccount { BankName = "Sparkasse", Iban = "DE89 3704 0044 0532 0130 00", IsDefault = true }] : [],
    };

    /// <summary>
    /// Each line is 10 × 50 € at 19 %, so the default two lines give 1,000 € net, 190 € VAT and
    /// 1,190 € gross; a draft has no number and Draft status.
    /// </summary>
    private static DocumentRenderModel Model(DocumentType type, bool withBank, int lines = 2, bool draft = false)
    {
        var document = new Document
        {
            Type = type,
            Status = draft ? DocumentStatus.Draft : DocumentStatus.Finalized,
            Number = draft ? null : "RE-2026-0042",
            Date = new DateOnly(2026, 3, 2),
            TaxCase = TaxCase.Standard,
            Lines = [.. Enumerable.Range(1, lines).Select(i => new DocumentLine
            {
                Position = i, ShortText = $"Wand streichen {i}", Quantity = 10, UnitName = "m²", UnitPrice = 50m, VatRate = 19m,
            })],
        };
        var customer = new Customer { Number = "K-1001", Type = CustomerType.Private, FirstName = "Erika", LastName = "Mustermann",
            BillingAddress = new Address { Street = "Am Weg 5", PostalCode = "54321", City = "Beispielstadt", CountryCode = "DE" } };
        // Totals are computed once here, so a test that later changes lines or deductions must run
        // Apply again.
        var totals = DocumentCalculator.Apply(document);
        return new DocumentRenderModel(document, totals, Company(withBank), customer, null, DocumentLayout.Default, draft);
    }

    /// <summary>
    /// Words are joined by single spaces and pages by line breaks, so a phrase can be matched even
    /// though the PDF holds it as separate words.
    /// </summary>
    internal static string Text(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return string.Join("\n", doc.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    private static int ImageCount(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        // Counts the images across all pages.
        return doc.GetPages().Sum(p => p.GetImages().Count());
    }

    [Fact]
    public void FinalInvoice_ShowsNumberCustomerTotalsAndGiroCode()
    {
        var pdf = _renderer.RenderPdf(Model(DocumentType.Invoice, withBank: true));

        var text = Text(pdf);
        Assert.Contains("RE-2026-0042", text);
        Assert.Contains("Mustermann", text);
        Assert.Contains("1.000,00", text); // net
        Assert.Contains("190,00", text);   // VAT
        Assert.Contains("1.190,00", text); // gross
        // Exactly one image, the giro code.
        Assert.Equal(1, ImageCount(pdf));
    }

    [Fact]
    public void NoGiroCode_ForOfferWithoutBankData_OrDraft()
    {
        // Neither an offer without bank data nor a draft invoice with it gets the giro code image.
        Assert.Equal(0, ImageCount(_renderer.RenderPdf(Model(DocumentType.Offer, withBank: false))));
        Assert.Equal(0, ImageCount(_renderer.RenderPdf(Model(DocumentType.Invoice, withBank: true, draft: true))));
    }

    [Fact]
    public void LongInvoice_CarriesOverAndPreviewGivesOneImagePerPage()
    {
        // Sixty lines do not fit on one page, so the rendering runs over onto further pages.
        var model = Model(DocumentType.Invoice, withBank: true, lines: 60);
        var pdf = _renderer.RenderPdf(model);
        using var doc = PdfDocument.Open(pdf);

        // The preview returns one PNG image per PDF page.
        var images = _renderer.RenderPreview(model, 40);

        Assert.True(doc.NumberOfPages > 1);
        Assert.Equal(doc.NumberOfPages, images.Count);
        Assert.All(images, i => Assert.Equal(0x89, i[0])); // PNG
        Assert.Contains("Wand streichen 60", Text(pdf));
    }

    [Fact]
    public void Offer_GreetsWithOneCommaFromTheSeededIntro()
    {
        var model = Model(DocumentType.Offer, withBank: false);
        model.Customer!.Salutation = "Frau";
        model.Document.IntroText = App.Data.SeedData.TextTemplates.First(t => t.Area == TextTemplateArea.OfferIntroduction).Text;

        // The greeting built from salutation and last name is followed by the seeded intro, with
        // exactly one comma between them.
        Assert.Contains("Sehr geehrte Frau Mustermann, vielen Dank", Text(_renderer.RenderPdf(model)));
    }

    [Fact]
    public void AmountPlaceholder_IsTheAmountStillOwed()
    {
        var model = Model(DocumentType.Invoice, withBank: true);
        model.Document.Kind = InvoiceKind.Final;
        model.Document.ClosingText = "Bitte überweisen Sie {Betrag}.";
        model.Document.Deductions = [new() { Number = "RE-1", VatRate = 19m, Net = 100m, Tax = 19m }, new() { Number = "RE-2", VatRate = 19m, Net = 200m, Tax = 38m }];

        // The deductions are 100 € + 19 € and 200 € + 38 €, 357 € gross in all; 1,190 € − 357 € =
        // 833 € replaces {Betrag}, and the totals are recomputed with the deductions in place.
        Assert.Contains("Bitte überweisen Sie 833,00", Text(_renderer.RenderPdf(model with { Totals = DocumentCalculator.Apply(model.Document) })));
    }

    [Fact]
    public void FlatInvoice_IsTitledPauschalrechnung()
    {
        var model = Model(DocumentType.Invoice, withBank: true);
        model.Document.Kind = InvoiceKind.Flat;

        Assert.Contains("Pauschalrechnung", Text(_renderer.RenderPdf(model)));
    }

    [Theory]
    [InlineData(DocumentLayout.Classic, false)]
    [InlineData(DocumentLayout.Modern, false)]
    [InlineData(DocumentLayout.Elegant, false)]
    [InlineData(DocumentLayout.Bold, false)]
    [InlineData(DocumentLayout.Minimal, false)]
    [InlineData(DocumentLayout.Bold, true)]
    public void LongAddressOrCompanyName_IsFittedIntoItsRow(string template, bool logoAndLongName)
    {
        // Each layout gets an overlong address or company name; the test only needs rendering to
        // finish with the number still in the text.
        var model = Model(DocumentType.Invoice, withBank: true) with { Layout = new DocumentLayout { Template = template } };
        if (logoAndLongName)
        {
            // A giro code image serves as the logo picture.
            model = model with { Logo = GiroCode.Png("Logo") };
            model.Company.Name = "Malerbetrieb und Fassadengestaltung Kranz & Söhne GmbH & Co. KG Süd";
        }
        else
        {
            model.Customer!.Type = CustomerType.Business;
            model.Customer.CompanyName = "Wohnungseigentümergemeinschaft Lindenallee 12–14, vertreten durch Hausverwaltung Schmidt GmbH";
            (model.Customer.Salutation, model.Customer.FirstName, model.Customer.LastName) = ("Herr", "Max", "Müller");
            // An Austrian four-digit postal code and an address addition add lines to the address
            // block.
            model.Customer.BillingAddress = new Address { Addition = "Gebäude C, 3. OG", Street = "Lindenallee 12", PostalCode = "1010", City = "Wien", CountryCode = "AT" };
        }

        Assert.Contains("RE-2026-0042", Text(_renderer.RenderPdf(model)));
    }

    [Fact]
    public void ZugferdPdf_CarriesFacturXAttachment()
    {
        var xml = Encoding.UTF8.GetBytes("<rsm:CrossIndustryInvoice xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\"><ram:GuidelineSpecifiedDocumentContextParameter xmlns:ram=\"x\"><ram:ID>urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic</ram:ID></ram:GuidelineSpecifiedDocumentContextParameter></rsm:CrossIndustryInvoice>");

        // The XML bytes are handed over as given, and the renderer embeds them in the PDF.
        var pdf = _renderer.RenderZugferdPdf(Model(DocumentType.Invoice, withBank: true), xml);

        using var doc = PdfDocument.Open(pdf);
        Assert.True(doc.Advanced.TryGetEmbeddedFiles(out var files));
        var file = Assert.Single(files);
        Assert.Equal("factur-x.xml", file.Name);
        // The single embedded file is named factur-x.xml and holds exactly the bytes passed in.
        Assert.Equal(xml, file.Bytes);
        Assert.True(doc.TryGetXmpMetadata(out var xmp));
        var metadata = xmp.GetXDocument().ToString();
        // The XMP declares BASIC conformance, the profile named by the XML's guideline ID, and a
        // PDF/A part.
        Assert.Contains("<fx:ConformanceLevel>BASIC</fx:ConformanceLevel>", metadata);
        Assert.Contains("pdfaid:part", metadata);
    }
}

public class GiroCodeTests
{
    [Fact]
    public void Payload_IsEpcWithNormalizedIbanAmountAndTruncatedRecipient()
    {
        // An 80-character recipient, a lower-case IBAN with spaces and an amount of 1,190 € go
        // into the newline-separated payload.
        var lines = GiroCode.Payload(new string('A', 80), "de89 3704 0044 0532 0130 00", "", 1190m, "RE-2026-0042").Split('\n');

        Assert.Equal("BCD", lines[0]);
        // Index 5 holds the recipient cut to 70 characters.
        Assert.Equal(new string('A', 70), lines[5]);
        Assert.Equal("DE89370400440532013000", lines[6]);
        // The amount carries the currency code, a dot and two decimals.
        Assert.Equal("EUR1190.00", lines[7]);
        // The document number appears on some line of the payload; its position is not checked.
        Assert.Contains("RE-2026-0042", lines);
    }
}
