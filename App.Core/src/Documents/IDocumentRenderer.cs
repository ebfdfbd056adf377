/*
 * Renders a document model to PDF, to a list of preview images, or to a PDF with embedded XML.
 */
namespace App.Core.Documents;

public interface IDocumentRenderer
{
    byte[] RenderPdf(DocumentRenderModel model);
    IReadOnlyList<byte[]> RenderPreview(DocumentRenderModel model, int dpi = 110);

    /// <summary>
    /// PDF mit eingebettetem Factur-X/ZUGFeRD-XML-Anhang.
    /// </summary>
    byte[] RenderZugferdPdf(DocumentRenderModel model, byte[] facturXml);
}

public enum LogoPosition { Right, Left }
