using App.Mail.Resources;

namespace App.Mail;

/// <summary>
/// SMTP configuration for sending extension emails.
/// </summary>
public sealed record MailSettings
{
    /// <summary>SMTP server hostname; empty if not set up.</summary>
    public string Host { get; init; } = "";

    /// <summary>
    /// Defaults to the submission port, paired with StartTls below; the presets that use port 465
    /// pair it with SslOnConnect instead, so change both together.
    /// </summary>
    public int Port { get; init; } = 587;

    /// <summary>
    /// StartTls upgrades a plain connection after it opens, which is what port 587 expects.
    /// </summary>
    public MailSecurity Security { get; init; } = MailSecurity.StartTls;

    /// <summary>Login user name; empty = no authentication.</summary>
    public string? UserName { get; init; }

    /// <summary>Sender address (From:).</summary>
    public string FromAddress { get; init; } = "";

    /// <summary>Display name for the sender; empty = address only.</summary>
    public string? FromName { get; init; }

    /// <summary>Send a copy to the sender.</summary>
    public bool CopyToSelf { get; init; }

    /// <summary>
    /// The SMTP password in protected form; null = no password stored.
    /// </summary>
    public string? ProtectedPassword { get; init; }

    /// <summary>
    /// Mail can be set up: server and sender address present.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host)
        && !string.IsNullOrWhiteSpace(FromAddress);

    /// <summary>Configured and sendable with a stored password.</summary>
    public bool CanSendDirectly =>
        IsConfigured
        && ProtectedPassword is { };
}
