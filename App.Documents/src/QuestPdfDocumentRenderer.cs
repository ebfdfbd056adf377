/*
 * Turns a DocumentRenderModel into output bytes: a PDF, one PNG per page for previews, or a
 * PDF/A-3 invoice with the Factur-X XML embedded. Every public method first sets QuestPDF's global
 * settings through Configure, then builds a BusinessDocument. The ZUGFeRD path generates the
 * PDF/A-3 in memory, then runs QuestPDF's DocumentOperation on files in a temp folder. That step
 * attaches the XML and adds the Factur-X XMP metadata, with the conformance level read from the
 * XML itself.
 */
using App.Core.Documents;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace App.Documents;

/// <summary>
/// Renders business documents through <see cref="BusinessDocument"/>: the PDF, a page-image
/// preview and the ZUGFeRD/Factur-X PDF (PDF/A-3 with the XML attached as factur-x.xml).
/// </summary>
public sealed class QuestPdfDocumentRenderer : IDocumentRenderer
{
    public byte[] RenderPdf(DocumentRenderModel model)
    {
        // QuestPDF.Settings is static, so it is set before every generation instead of relying on
        // an earlier call.
        Configure();
        return new BusinessDocument(model).GeneratePdf();
    }

    public IReadOnlyList<byte[]> RenderPreview(DocumentRenderModel model, int dpi = 110)
    {
        Configure();
        // Each page becomes one PNG at the given dpi; LayoutViewModel asks for 60.
        return new BusinessDocument(model)
            .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = dpi })
            .ToList();
    }

    public byte[] RenderZugferdPdf(DocumentRenderModel model, byte[] facturXml)
    {
        Configure();
        // PDF/A-3 is the PDF/A part that allows embedded files, which the XML attachment below
        // needs.
        var pdf = new BusinessDocument(model, pdfA3: true).GeneratePdf();

        // The attachment and metadata step works on files, so it runs in a private temp folder.
        var folder = Directory.CreateTempSubdirectory("app-zugferd-").FullName;
        try
        {
            var source = Path.Combine(folder, "invoice.pdf");
            var xml = Path.Combine(folder, "factur-x.xml");
            var target = Path.Combine(folder, "zugferd.pdf");
            File.WriteAllBytes(source, pdf);
            File.WriteAllBytes(xml, facturXml);

            // A finalized document uses its finalization time, so repeated exports carry the same
            // attachment dates; a draft uses the current time.
            var now = model.Document.FinalizedAt ?? DateTime.Now;
            // The level feeds both the attachment relationship and the ConformanceLevel metadata,
            // so the two always agree.
            var level = ConformanceLevel(facturXml);
            DocumentOperation.LoadFile(source)
                .AddAttachment(new DocumentOperation.DocumentAttachment
                {
                    Key = "factur-x.xml",
                    FilePath = xml,
                    AttachmentName = "factur-x.xml",
                    MimeType = "text/xml",
                    Description = "Factur-X/ZUGFeRD invoice",
                    // MINIMUM and BASIC WL carry no full invoice, so the XML is only data there.
                    Relationship = level is "MINIMUM" or "BASIC WL"
                        ? DocumentOperation.DocumentAttachmentRelationship.Data
                        : DocumentOperation.DocumentAttachmentRelationship.Alternative,
                    CreationDate = now,
                    ModificationDate = now
                })
                .ExtendMetadata(FacturXMetadata(level))
                .Save(target);
            return File.ReadAllBytes(target);
        }
        finally
        {
            // Runs on success and on failure, removing the three files together with the folder.
            Directory.Delete(folder, recursive: true);
        }
    }

    private static void Configure()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        // The bundled Lato family is used, never fonts of the machine.
        QuestPDF.Settings.UseSystemFonts = false;
    }

    /// <summary>
    /// Factur-X conformance level from the guideline ID in the XML
    /// (e.g. "…#compliant#urn:factur-x.eu:1p0:basic" gives "BASIC"); EN 16931 otherwise.
    /// </summary>
    internal static string ConformanceLevel(byte[] facturXml)
    {
        var text = System.Text.Encoding.UTF8.GetString(facturXml);
        var start = text.IndexOf("GuidelineSpecifiedDocumentContextParameter", StringComparison.Ordinal);
        // Only the 600 characters after the element name are searched, lowercased, so a level
        // named elsewhere in the XML is not picked up. Without the element the id is empty and the
        // result is EN 16931.
        var id = start < 0 ? "" : text.Substring(start, Math.Min(600, text.Length - start)).ToLowerInvariant();
        // Order matters: ":basicwl" is tested before ":basic", which it contains, so an id ending
        // "urn:factur-x.eu:1p0:basicwl" gives "BASIC WL" rather than "BASIC".
        return id switch
        {
            _ when id.Contains("xrechnung") => "XRECHNUNG",
            _ when id.Contains(":extended") => "EXTENDED",
            _ when id.Contains(":basicwl") => "BASIC WL",
            _ when id.Contains(":basic") => "BASIC",
            _ when id.Contains(":minimum") => "MINIMUM",
            _ => "EN 16931"
        };
    }

    /// <summary>The Factur-X XMP properties and the PDF/A extension schema that declares them.</summary>
    private static string FacturXMetadata(string level) => $"""
        <rdf:Description xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns:fx="urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#" rdf:about="">
          <fx:DocumentType>INVOICE</fx:DocumentType>
          <fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>
          <fx:Version>1.0</fx:Version>
          <fx:ConformanceLevel>{level}</fx:ConformanceLevel>
        </rdf:Description>
        <rdf:Description xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns:pdfaExtension="http://www.aiim.org/pdfa/ns/extension/" xmlns:pdfaSchema="http://www.aiim.org/pdfa/ns/schema#" xmlns:pdfaProperty="http://www.aiim.org/pdfa/ns/property#" rdf:about="">
          <pdfaExtension:schemas>
            <rdf:Bag>
              <rdf:li rdf:parseType="Resource">
                <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>
                <pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>
                <pdfaSchema:prefix>fx</pdfaSchema:prefix>
                <pdfaSchema:property>
                  <rdf:Seq>
        {Property("DocumentFileName", "The name of the embedded XML document")}
        {Property("DocumentType", "The type of the hybrid document in capital letters, e.g. INVOICE or ORDER")}
        {Property("Version", "The actual version of the standard applying to the embedded XML document")}
        {Property("ConformanceLevel", "The conformance level of the embedded XML document")}
                  </rdf:Seq>
                </pdfaSchema:property>
              </rdf:li>
            </rdf:Bag>
          </pdfaExtension:schemas>
        </rdf:Description>
        """;

    /// <summary>
    /// PDF/A accepts only XMP properties that an extension schema declares. This builds one such
    /// declaration, as text in the external category, for each of the four fx properties written in
    /// the first Description.
    /// </summary>
    private static string Property(string name, string description) => $"""
                    <rdf:li rdf:parseType="Resource">
                      <pdfaProperty:name>{name}</pdfaProperty:name>
                      <pdfaProperty:valueType>Text</pdfaProperty:valueType>
                      <pdfaProperty:category>external</pdfaProperty:category>
                      <pdfaProperty:description>{description}</pdfaProperty:description>
                    </rdf:li>
        """;
}
