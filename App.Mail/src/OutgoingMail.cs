namespace App.Mail;

/// <summary>
/// A file attached to an outgoing e-mail, with its media type.</summary>
public sealed record MailAttachment(string FileName, byte[] Content, string MediaType)
{
    /// <summary>
    /// Creates a PDF attachment with the media type fixed to application/pdf.
    /// </summary>
    public static MailAttachment Pdf(string fileName, byte[] content)
        => new(fileName, content, "application/pdf");

    /// <summary>
    /// Creates an XML attachment with the media type fixed to application/xml.
    /// </summary>
    public static MailAttachment Xml(string fileName, byte[] content)
        => new(fileName, content, "application/xml");
}

/// <summary>
/// everything that is needed to send this e-mail </summary>
public sealed record OutgoingMail(
    string To,
    string Subject,
    string Body,
    IReadOnlyList<MailAttachment> Attachments,
    bool CopyToSelf = false);

/// <summary>Error with a known reason and an already translated message for the user.</summary>
public sealed class MailException(string message, Exception? inner = null)
    : Exception(message, inner);
