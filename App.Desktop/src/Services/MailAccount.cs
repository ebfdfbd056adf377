using System.Diagnostics;
using System.Globalization;
using System.IO;
using App.Core;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Security;
using App.Core.Settings;
using App.Data;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.ViewModels;
using App.Mail;

namespace App.Desktop.Services;

/// <summary>
/// The company's mail account: its settings (setting "mail.settings", the password protected
/// through <see cref="ISecretProtector"/>), sending through <see cref="MailService"/>, mails
/// composed for documents, and drafts handed to the mail program.
/// </summary>
public sealed class MailAccount(
    MailService mail,
    ISettingsStore settings,
    ISecretProtector secrets,
    CustomerService customers,
    CompanyProfileService company,
    TextTemplateService templates,
    DataPaths paths)
{
    /// <summary>How a document went out, as stored with it and in the audit log.</summary>
    public const string ViaSmtp = "E-Mail";
    public const string ViaMailProgram = "Mailprogramm";

    public async Task<MailSettings> LoadAsync() =>
        await settings.GetAsync(SettingKeys.Mail, new MailSettings()) ?? new MailSettings();

    /// <summary>
    /// Stores <paramref name="account"/>; a null <paramref name="password"/> keeps the password
    /// stored before.
    /// </summary>
    public async Task SaveAsync(MailSettings account, string? password)
    {
        var protectedPassword = password is null
            ? (await LoadAsync()).ProtectedPassword
            : secrets.Protect(password);
        await settings.SetAsync(SettingKeys.Mail, account with { ProtectedPassword = protectedPassword });
    }

    /// <summary>Sends with the stored settings and password.</summary>
    public async Task SendAsync(OutgoingMail message)
    {
        var account = await LoadAsync();
        await mail.SendAsync(account, StoredPassword(account), message);
    }

    /// <summary>
    /// Sends a test mail to the sender with <paramref name="account"/>; without a typed
    /// <paramref name="password"/> the stored one is used.
    /// </summary>
    public async Task SendTestAsync(MailSettings account, string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            password = StoredPassword(await LoadAsync());
        }
        await mail.SendTestAsync(account, password);
    }

    /// <summary>The mail for sending <paramref name="document"/>: text from the mail templates, its PDF (and XML) attached.</summary>
    public async Task<OutgoingMail> ComposeAsync(Document document)
    {
        var (customer, profile) = await PartiesAsync(document);
        string subject;
        string body;
        if (document.Type == DocumentType.Reminder)
        {
            subject = $"{Options.DocumentTitle(document)} {document.Number} – {profile.Name}";
            body = Strings.Mail_ReminderBody;
        }
        else
        {
            subject = document.CorrectionOfId is not null
                ? string.Format(CultureInfo.CurrentCulture, Strings.Mail_CorrectionSubject, document.Number, profile.Name)
                : $"{Options.DocumentTitle(document)} {document.Number} – {profile.Name}";
            var area = document.Type == DocumentType.Offer ? TextTemplateArea.OfferEmail : TextTemplateArea.Email;
            // The area's default template comes first.
            body = (await templates.ListAsync(area)).FirstOrDefault()?.Text ?? "";
        }

        return await ComposeCoreAsync(document, customer, profile, subject, body);
    }

    /// <summary>The follow-up mail for an offer, with the offer attached again.</summary>
    public async Task<OutgoingMail> ComposeFollowUpAsync(Document document)
    {
        var (customer, profile) = await PartiesAsync(document);
        var subject = string.Format(CultureInfo.CurrentCulture, Strings.Mail_FollowUpSubject, document.Number, profile.Name);
        return await ComposeCoreAsync(document, customer, profile, subject, Strings.Mail_FollowUpBody);
    }

    /// <summary>Writes the mail as an unsent draft (.eml) and opens it in the mail program.</summary>
    public async Task OpenInMailProgramAsync(OutgoingMail message)
    {
        var account = await LoadAsync();
        var file = mail.WriteDraft(message, account.FromAddress, account.FromName ?? "",
            Path.Combine(Path.GetTempPath(), AppInfo.ProductName, "Mail"));
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }

    // No stored password means none; Unprotect is only asked about a stored one.
    private string StoredPassword(MailSettings account) =>
        account.ProtectedPassword is { } stored ? secrets.Unprotect(stored) ?? "" : "";

    private async Task<(Customer? Customer, CompanyProfile Company)> PartiesAsync(Document document)
    {
        var customer = document.CustomerId is { } id ? await customers.GetAsync(id) : null;
        return (customer, await company.GetAsync());
    }

    private async Task<OutgoingMail> ComposeCoreAsync(Document document, Customer? customer,
        CompanyProfile profile, string subject, string body)
    {
        List<MailAttachment> attachments = [];
        // The files stored at finalizing; a draft has none.
        if (ArchiveFile(document.PdfFileName) is { } pdf)
        {
            attachments.Add(MailAttachment.Pdf(Path.GetFileName(pdf), await File.ReadAllBytesAsync(pdf)));
        }
        if (ArchiveFile(document.XmlFileName) is { } xml)
        {
            attachments.Add(MailAttachment.Xml(Path.GetFileName(xml), await File.ReadAllBytesAsync(xml)));
        }

        return new OutgoingMail(
            customer?.Email?.Trim() ?? "",
            subject,
            DocumentPlaceholders.Render(body, document, profile, customer, document.GrossTotal),
            attachments,
            (await LoadAsync()).CopyToSelf);
    }

    private string? ArchiveFile(string? relative) =>
        relative is not null && File.Exists(Path.Combine(paths.ArchiveFolder, relative))
            ? Path.Combine(paths.ArchiveFolder, relative)
            : null;
}
