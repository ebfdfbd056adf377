namespace App.Mail;

/// <summary> transport encryption on the channel </summary>
public enum MailSecurity
{
    /// <summary>standard: SMTP first "plain" on port 587 and e-mail only after the upgrade.</summary>
    StartTls,

    /// <summary>port 465: TLS immediately.</summary>
    SslOnConnect,

    /// <summary>port 25 without encryption - practically never needed.</summary>
    None,
}

/// <summary>
/// How the provider was found: Domain — the end of the e-mail address is in the provider
/// list. MailServer — the address domain is in no provider list, but its MX host belongs
/// to a listed provider. Guess — last resort.
/// </summary>
public enum DetectionSource
{
    /// <summary>
    /// The member order sets the numeric values; it follows the order in which detection tries each
    /// source.
    /// </summary>
    Domain,
    MailServer,
    Guess,
}
