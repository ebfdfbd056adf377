/*
 * Tests MailProviderDetector on three paths. A known domain resolves from presets without DNS. An
 * unknown domain goes to an MX lookup injected as a delegate, which can match a listed provider.
 * If nothing is found, the detector guesses a host with a standard submission setup. Input that is
 * not an address yields null.
 */
using App.Mail;

namespace App.Tests.Mail;

public class MailProviderDetectorTests
{
    [Fact]
    public async Task DetectAsync_PresetDomain_NoDnsNeeded()
    {
        // The delegate throws, so any lookup made for a preset domain fails the test.
        var detector = new MailProviderDetector((_, _) => throw new InvalidOperationException("no DNS expected"));

        // Surrounding spaces and upper-case letters must not prevent a preset match.
        DetectedProvider? found = await detector.DetectAsync(" Max.Muster@GMX.de ");

        Assert.Equal(DetectionSource.Domain, found!.Source);
        Assert.Equal("mail.gmx.net", found.Preset.Host);
        // Text without an @ gives no result.
        Assert.Null(await detector.DetectAsync("keine-adresse"));
    }

    [Fact]
    public async Task DetectAsync_UnknownDomain_FallsBackToGuessWithoutDns()
    {
        // The real MX lookup: without network it fails and detection goes on with a guess.
        DetectedProvider? found = await new MailProviderDetector().DetectAsync("info@malerbetrieb-muster.invalid");

        // A failing lookup must not throw; detection falls back to a guess built from the domain
        // with port 587 and STARTTLS.
        Assert.Equal(DetectionSource.Guess, found!.Source);
        Assert.Equal("smtp.malerbetrieb-muster.invalid", found.Preset.Host);
        Assert.Equal(587, found.Preset.Port);
        Assert.Equal(MailSecurity.StartTls, found.Preset.Security);
    }

    [Fact]
    public async Task DetectAsync_MxHostOfListedProvider()
    {
        // The first MX host only contains a provider name and must not match; the second host,
        // with its trailing dot, is recognised.
        var detector = new MailProviderDetector((_, _) =>
            Task.FromResult<IReadOnlyList<string>>(["badexample-google.com.", "firma-de.mail.protection.outlook.com."]));

        DetectedProvider? found = await detector.DetectAsync("chef@firma.de");

        Assert.Equal(DetectionSource.MailServer, found!.Source);
        Assert.Equal("Microsoft 365", found.Preset.Name);
    }
}
