/*
 * Sends and saves e-mails through MailKit. SendAsync validates the settings, builds the message
 * with Build, connects with the mapped security mode, authenticates only when it can, sends, and
 * then says QUIT. Cancellation is rethrown unchanged, and every other failure reaches the caller
 * as a MailException with a user-readable text from Translate. SendTestAsync reuses SendAsync, and
 * WriteDraft reuses Build, so a message is validated and composed in one place whether it is sent
 * or saved as an .eml draft.
 */
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using App.Mail.Resources;

namespace App.Mail;

/// <summary>
/// SMTP delivery by MailKit. Contains no any UI, no file system, no
/// credential storage- pure I/O, everything else is given by the host.
/// </summary>
public sealed class MailService
{
    /// <summary>Attachment limit.</summary>
    public const long MaxAttachmentBytes = 20L * 1024 * 1024;

    /// <summary> sent one e-mail. <paramref name="password"/>
    /// The password is transient-only, generally not in <see cref="MailSettings"/>
    /// to stay. Cancellation is passed on to the caller unchanged.</summary>
    public async Task SendAsync(
        MailSettings settings,
        string password,
        OutgoingMail mail,
        CancellationToken cancellationToken = default)
    {
        // This check runs before any network activity, so incomplete settings fail at once with a
        // translated message.
        if (!settings.IsConfigured)
            throw new MailException(MailTexts.Error_NotConfigured);

        // Build throws a MailException for invalid recipients or oversized attachments, and it
        // does so before a connection is opened.
        MimeMessage message = Build(mail, settings.FromAddress, settings.FromName);
        // Either flag adds the sender as Bcc. SendTestAsync clears the settings flag because the
        // test mail is already addressed To the sender.
        if (mail.CopyToSelf || settings.CopyToSelf)
            message.Bcc.Add(MailboxAddress.Parse(settings.FromAddress));

        // The MailKit timeout is in milliseconds, so this is 60 seconds per operation. The using
        // statement disposes the client on every exit path, including exceptions.
        using var client = new SmtpClient { Timeout = 60_000 };
        try
        {
            await client.ConnectAsync(settings.Host, settings.Port,
                Socket(settings.Security), cancellationToken);

            // Capabilities are only known after ConnectAsync, so this must follow the connect.
            // With no password, or when the server does not advertise AUTH, login is skipped and
            // the mail goes to the relay unauthenticated.
            if (!string.IsNullOrEmpty(password)
                && client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
            {
                // The login name falls back to the sender address when UserName is null, empty or
                // whitespace.
                await client.AuthenticateAsync(
                    string.IsNullOrWhiteSpace(settings.UserName)
                        ? settings.FromAddress : settings.UserName,
                    password, cancellationToken);
            }

            await client.SendAsync(message, cancellationToken);
            await client.DisconnectAsync(quit: true, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrowing before the filtered clause keeps cancellation from being wrapped into a
            // MailException.
            throw;
        }
        catch (Exception ex) when (Translate(ex, settings.Host) is { } known)
        {
            // A MailException from Build or elsewhere passes through as the same instance. Other
            // errors are wrapped, with the original kept as the inner exception.
            throw known;
        }
    }

    /// <summary>Test dispatch: addressed to itself.</summary>
    public Task SendTestAsync(MailSettings settings, string password,
        CancellationToken cancellationToken = default)
        => SendAsync(settings with { CopyToSelf = false }, password,
            new OutgoingMail(
                settings.FromAddress,
                MailTexts.Test_Subject,
                MailTexts.Test_Body,
                Array.Empty<MailAttachment>()), cancellationToken);

    /// <summary> Does not send but stores: E-Mail file as an unsent draft (network failure,
    /// Outlook/Thunderbird is sent later). Return path.</summary>
    public string WriteDraft(OutgoingMail mail, string fromAddress, string fromName,
        string folder)
    {
        // Because the draft uses the same Build as sending, the same recipient and size rules
        // apply, and a draft with an invalid recipient throws.
        MimeMessage message = Build(mail, fromAddress, fromName);
        message.Headers.Add("X-Unsent", "1"); // Outlook/WAB interprets it as "unsent".
        Directory.CreateDirectory(folder);

        // Splitting on invalid file-name characters and joining the pieces drops those characters,
        // so "Invoice 3/4?" becomes "Invoice 34". If nothing is left, "E-Mail" is used.
        string safeSubject = string.Concat(mail.Subject.Split(Path.GetInvalidFileNameChars())).Trim();
        string path = Path.Combine(folder,
            $"{(safeSubject.Length > 0 ? safeSubject : "E-Mail")}-{DateTime.Now:yyyyMMdd-HHmmss}.eml");
        message.WriteTo(path);
        return path;
    }

    // --- Message, exactly one place -------------------------------------

    internal static MimeMessage Build(OutgoingMail mail, string fromAddress, string fromName)
    {
        var message = new MimeMessage();
        // The From header is only set when an address is given. A null display name becomes an
        // empty one.
        if (!string.IsNullOrWhiteSpace(fromAddress))
            message.From.Add(new MailboxAddress(fromName ?? "", fromAddress.Trim()));

        // To may hold several addresses separated by comma or semicolon. Empty pieces are dropped,
        // so "a; ;b" yields two entries.
        foreach (string raw in mail.To.Split([',', ';'],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The parsed address must contain '@', because parsing alone also accepts some forms
            // without one. The offending entry is named in the error.
            if (!MailboxAddress.TryParse(raw, out MailboxAddress? address) || !address.Address.Contains('@'))
                throw new MailException(string.Format(System.Globalization.CultureInfo.CurrentCulture, MailTexts.Error_RecipientInvalid, raw));
            message.To.Add(address);
        }
        // When no entries remain, for example for empty input or separators only, the whole raw
        // input is reported.
        if (message.To.Count == 0)
            throw new MailException(string.Format(System.Globalization.CultureInfo.CurrentCulture, MailTexts.Error_RecipientInvalid, mail.To));

        // The limit applies to the raw byte total before encoding: 20 MiB is 20,971,520 bytes. For
        // example, 25,165,824 bytes exceeds it and is reported as 24.0 MB, rounded to one decimal.
        long total = mail.Attachments.Sum(a => a.Content.LongLength);
        if (total > MaxAttachmentBytes)
            throw new MailException(string.Format(
                System.Globalization.CultureInfo.CurrentCulture, MailTexts.Error_TooLarge, Math.Round(total / 1024.0 / 1024, 1)));

        message.Subject = mail.Subject;
        message.Date = DateTimeOffset.Now;

        // The body is plain text only. Each attachment's MediaType string is parsed into a MIME
        // content type.
        var body = new BodyBuilder { TextBody = mail.Body };
        foreach (MailAttachment attachment in mail.Attachments)
            body.Attachments.Add(attachment.FileName, attachment.Content,
                ContentType.Parse(attachment.MediaType));

        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>
    /// Any value other than SslOnConnect or None falls back to STARTTLS.
    /// </summary>
    private static SecureSocketOptions Socket(MailSecurity security) => security switch
    {
        MailSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
        MailSecurity.None         => SecureSocketOptions.None,
        _                         => SecureSocketOptions.StartTls,
    };

    /// <summary>Maps technical MailKit/socket errors to a "known" MailException;
    /// anything not mapped becomes the generic unknown-error message.</summary>
    private static MailException? Translate(Exception ex, string host) => ex switch
    {
        MailException known => known,
        AuthenticationException => new MailException(MailTexts.Error_Authentication, ex),
        SslHandshakeException or System.Security.Authentication.AuthenticationException
            => new MailException(MailTexts.Error_Tls, ex),
        SocketException or TimeoutException
            => new MailException(string.Format(
                System.Globalization.CultureInfo.CurrentCulture, MailTexts.Error_Connect, host), ex),
        SmtpCommandException smtp
            => new MailException(string.Format(
                System.Globalization.CultureInfo.CurrentCulture, MailTexts.Error_Rejected, smtp.Message), ex),
        SmtpProtocolException or ServiceNotConnectedException or IOException
            => new MailException(string.Format(
                System.Globalization.CultureInfo.CurrentCulture, MailTexts.Error_Connect, host), ex),
        _ => new MailException(MailTexts.Error_Unknown, ex),
    };
}
