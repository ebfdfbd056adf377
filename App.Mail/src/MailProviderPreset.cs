using App.Mail.Resources;
using System;
using System.Collections.Generic;

namespace App.Mail;

/// <summary>
/// One entry of the well-known SMTP server list: host/port/security plus the
/// domains and MX suffixes used for auto-detection and a setup hint.
/// <see cref="Domains"/> and <see cref="MxSuffixes"/> may hold several entries.
/// </summary>
public sealed record MailProviderPreset(
    string Name,
    string Host,
    int Port,
    MailSecurity Security,
    string? Hint)
{
    /// <summary>Public email domains of this provider (lower case).</summary>
    public IReadOnlyList<string> Domains { get; init; } = Array.Empty<string>();

    /// <summary>MX host suffixes for custom/hosting domains (e.g. Google Workspace, Microsoft 365).</summary>
    public IReadOnlyList<string> MxSuffixes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Where the user can still generate a valid SMTP credential for a blocked
    /// provider. Null = none known.
    /// </summary>
    public string? HelpUrl { get; init; }

    /// <summary>
    /// The provider no longer accepts the account password over SMTP.
    /// </summary>
    public bool PasswordLoginBlocked { get; init; }

    /// <summary>
    /// Formatting a preset yields only its display name. The record's generated ToString would
    /// otherwise list every member, including host, port, hint and both lists.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Well-known SMTP entry points.
    /// </summary>
    public static readonly IReadOnlyList<MailProviderPreset> All =
    [
        new("Gmail", "smtp.gmail.com", 587, MailSecurity.StartTls, MailTexts.Hint_Gmail)
        {
            // Domains hold public mailbox domains in lower case, and MxSuffixes cover custom
            // domains hosted by the provider. An entry may use one list or both. Outlook.com has
            // only domains and Microsoft 365 only suffixes. A value may appear in both lists, as
            // googlemail.com does here. Every entry keeps port 587 with StartTls and port 465 with
            // SslOnConnect.
            Domains = ["gmail.com", "googlemail.com"],
            MxSuffixes = ["google.com", "googlemail.com"],
            HelpUrl = "https://myaccount.google.com/apppasswords",
        },
        new("Outlook.com / Hotmail", "smtp-mail.outlook.com", 587, MailSecurity.StartTls,
            MailTexts.Hint_MicrosoftBlocked)
        {
            Domains = ["outlook.com", "outlook.de", "hotmail.com", "hotmail.de", "live.com", "live.de", "msn.com"],
            PasswordLoginBlocked = true,
        },
        new("Microsoft 365", "smtp.office365.com", 587, MailSecurity.StartTls,
            MailTexts.Hint_Microsoft)
        {
            MxSuffixes = ["mail.protection.outlook.com"],
        },
        new("GMX", "mail.gmx.net", 587, MailSecurity.StartTls, MailTexts.Hint_Gmx)
        {
            Domains = ["gmx.de", "gmx.net", "gmx.at", "gmx.ch", "gmx.com"],
        },
        new("WEB.DE", "smtp.web.de", 587, MailSecurity.StartTls, MailTexts.Hint_WebDe)
        {
            Domains = ["web.de"],
        },
        new("T-Online", "securesmtp.t-online.de", 465, MailSecurity.SslOnConnect, MailTexts.Hint_TOnline)
        {
            Domains = ["t-online.de", "magenta.de"],
        },
        new("IONOS (1&1)", "smtp.ionos.de", 587, MailSecurity.StartTls, null)
        {
            Domains = ["ionos.de", "1und1.de", "online.de", "onlinehome.de"],
            MxSuffixes = ["kundenserver.de", "ionos.de", "1and1.com"],
        },
        new("STRATO", "smtp.strato.de", 465, MailSecurity.SslOnConnect, null)
        {
            Domains = ["strato.de"],
            MxSuffixes = ["rzone.de", "strato.de"],
        },
        new("Hostinger", "smtp.hostinger.com", 465, MailSecurity.SslOnConnect, null)
        {
            MxSuffixes = ["hostinger.com"],
        },
        new("freenet", "mx.freenet.de", 587, MailSecurity.StartTls, null)
        {
            Domains = ["freenet.de"],
        },
        new("Posteo", "posteo.de", 587, MailSecurity.StartTls, null)
        {
            Domains = ["posteo.de", "posteo.net"],
        },
        new("Yahoo", "smtp.mail.yahoo.com", 465, MailSecurity.SslOnConnect, MailTexts.Hint_AppPassword)
        {
            Domains = ["yahoo.com", "yahoo.de", "ymail.com", "rocketmail.com"],
        },
        new("iCloud", "smtp.mail.me.com", 587, MailSecurity.StartTls, MailTexts.Hint_ICloud)
        {
            Domains = ["icloud.com", "me.com", "mac.com"],
            HelpUrl = "https://account.apple.com",
        },
    ];
}
