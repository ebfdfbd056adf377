using System.Net.Sockets;
using DnsClient;

namespace App.Mail;

/// <summary>
/// Detects suitable SMTP settings for a sender's e-mail address.
///
/// <para>
/// The user should not need to pick a provider by hand.
/// This class turns an e-mail address into SMTP settings based on its domain,
/// with an MX lookup if needed:
/// </para>
/// 1. Domain (provider list) — normal case.
/// 2. MX host (provider list) — forwarding domain.
/// 3. Guess — generic parameters that can be corrected by the user.
/// </summary>
public sealed class MailProviderDetector(
    Func<string, CancellationToken, Task<IReadOnlyList<string>>>? mxLookup = null)
{
    /// <summary>
    /// A lookup passed in replaces the DNS query, so detection can run without network access.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<string>>> _mxLookup
        = mxLookup ?? LookupMxAsync;

    /// <summary>
    /// Portion after the last @, trimmed and in lower case; null if the address
    /// is invalid.</summary>
    public static string? DomainOf(string email)
    {
        // The last @ is used, so a quoted local part may contain @. An index below 1 means no @ or
        // an empty local part.
        int at = email.Trim().LastIndexOf('@');
        string? domain = at < 1 ? null : email.Trim()[(at + 1)..].ToLowerInvariant();
        return !string.IsNullOrEmpty(domain) && domain.Contains('.') ? domain : null;
    }

    /// <summary> Provider list key via EMail domain. </summary>
    public static MailProviderPreset? FromDomain(string domain)
        => MailProviderPreset.All.FirstOrDefault(p =>
            p.Domains.Contains(domain, StringComparer.OrdinalIgnoreCase));

    /// <summary> provider list key via MX host; ignores the fallback entries
    /// (empty list), because every host would "match".</summary>
    public static MailProviderPreset? FromMailServers(IEnumerable<string> mxHosts)
    {
        // DNS names may end in a root dot ("mx.example.com."), which is removed before comparing.
        foreach (string host in mxHosts.Select(h => h.TrimEnd('.').ToLowerInvariant()))
        {
            // A suffix matches itself or any subdomain, but not a bare tail: "mail.example.com"
            // matches "example.com", while "badexample.com" does not.
            MailProviderPreset? match = MailProviderPreset.All.FirstOrDefault(p =>
                p.MxSuffixes.Any(s => host == s || host.EndsWith("." + s, StringComparison.Ordinal)));
            if (match is not null) return match;
        }
        return null;
    }

    /// <summary> Determination with a graceful transition: provider list → MX →
    /// smtp.{domain}:587 supposition. Never throws. </summary> 
    public async Task<DetectedProvider?> DetectAsync(string email,
        CancellationToken cancellationToken = default)
    {
        string? domain = DomainOf(email);
        // An invalid address returns null before any DNS query is made.
        if (domain is null) return null; // invalid address, no network

        // The provider list is checked first because it needs no network access.
        if (FromDomain(domain) is { } preset)
            return new DetectedProvider(preset, DetectionSource.Domain);

        try
        {
            // MX hosts arrive sorted by preference, so the preferred server decides which provider
            // matches.
            if (FromMailServers(await _mxLookup(domain, cancellationToken)) is { } mx)
                return new DetectedProvider(mx, DetectionSource.MailServer);
        }
        catch (Exception ex) when (ex is DnsResponseException or TimeoutException
                                    or SocketException or OperationCanceledException)
        {
            // DNS cannot be processed (firewall, blocked UDP): it is continued like
            // no result — the user can enter settings manually.
        }

        return new DetectedProvider(
            new MailProviderPreset(domain, "smtp." + domain, 587, MailSecurity.StartTls, null),
            DetectionSource.Guess);
    }

    private static async Task<IReadOnlyList<string>> LookupMxAsync(
        string domain, CancellationToken cancellationToken)
    {
        // A 3-second timeout with one retry keeps detection from blocking the user for long when
        // DNS is unreachable.
        var client = new LookupClient(new LookupClientOptions
        {
            Timeout = TimeSpan.FromSeconds(3),
            Retries = 1,
            UseCache = true,
        });
        var result = await client.QueryAsync(domain, QueryType.MX, cancellationToken: cancellationToken);
        return result.Answers.MxRecords()
                     .OrderBy(r => r.Preference)
                     .Select(r => r.Exchange.Value)
                     .ToList();
    }
}
