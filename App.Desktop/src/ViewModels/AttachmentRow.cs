using App.Mail;

namespace App.Desktop.ViewModels;

/// <summary>
/// Record wrapping one attachment for list display; equality follows the wrapped attachment, so two
/// rows match only when their attachments compare equal.
/// </summary>
public sealed record AttachmentRow(MailAttachment Attachment)
{
    /// <summary>
    /// Integer division floors, then Math.Max lifts to 1: 500 bytes shows "1 KB", 2047 bytes "1
    /// KB", 2048 bytes "2 KB". N0 groups thousands by current culture.
    /// </summary>
    public string Text => $"{Attachment.FileName} ({Math.Max(1, Attachment.Content.Length / 1024):N0} KB)";

    /// <summary>List boxes show the row as its file name and size.</summary>
    public override string ToString() => Text;
}
