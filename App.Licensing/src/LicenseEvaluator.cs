using System.Globalization;
using static App.Licensing.Resources.LicenseTexts;

namespace App.Licensing;

/// Die reine Bewertung: Token + Uhr + Historie → Status. Keine Datei, kein Netz —
/// deshalb im Test deterministisch (die Uhr kommt als Parameter).
public static class LicenseEvaluator
{
    /// Eine Testphase läuft ohne Konto dreißig Tage.
    public const int TrialDays = 30;
    /// Von hier an warnt die Oberfläche, dass die Lizenz ausläuft.
    public const int ExpiryWarningDays = 30;
    /// Wie viele Tage nach `checkBy` das Produkt ohne Gespräch mit dem Server
    /// weiter laufen darf.
    public const int OfflineGraceDays = 14;

    /// `revoked` kommt aus der Historie: der Server ist die einzige Stelle, die den
    /// Widerruf kennt — ohne Gespräch ist er nicht zu erfahren.
    public static LicenseStatus Evaluate(
        LicenseToken? token, DateOnly trialStart, DateOnly today, bool revoked = false)
    {
        // The local function reads token without a null check; it is only called after the null
        // branch below has returned, so moving a call above that branch would dereference null.
        LicenseStatus Status(LicenseMode mode, LicenseReason reason, int? days, string message) =>
            new LicenseStatus(mode, reason, days, token.ValidUntil, token.CustomerName,
                token.Edition, message)
            {
                ProductEdition = Editions.Parse(token.Edition),
                Features = token.Features
            };

        // No token means trial: the trial branch never reads token, and its statuses carry no
        // features.
        if (token is null)
        {
            // Day numbers count calendar days: with trialStart on day 100 and today on day 110,
            // left is 30 - 10 = 20; on day 130 it is 0 and the trial is over.
            var left = TrialDays - (today.DayNumber - trialStart.DayNumber);
            // The shown end date is the last day that still counts, trialStart plus 29, because
            // day 30 after the start already yields left = 0.
            return left <= 0
                ? new LicenseStatus(LicenseMode.ReadOnly, LicenseReason.TrialOver, 0,
                    trialStart.AddDays(TrialDays - 1), null, "trial", Status_TrialOver)
                : new LicenseStatus(LicenseMode.Trial, LicenseReason.TrialRunning, left,
                    trialStart.AddDays(TrialDays - 1), null, "trial",
                    string.Format(Culture, Status_Trial, left))
                {
                    // Im Testbetrieb steht die volle Leistung zur Wahl —
                    // die Testphase soll zeigen, was Pro kann; die Einschränkungen
                    // greifen erst mit einer gültigen Basic-Lizenz.
                    ProductEdition = ProductEdition.Pro
                };
        }

        // Zero means the token is valid through today; only a negative value counts as expired.
        var daysLeft = token.ValidUntil.DayNumber - today.DayNumber;

        // Order matters: revocation beats expiry, expiry beats the offline check, and the offline
        // check beats the expiry warning, so each status reports the most severe reason.
        if (revoked)
            return Status(LicenseMode.ReadOnly, LicenseReason.Revoked, null, Status_Revoked);
        if (daysLeft < 0)
            return Status(LicenseMode.ReadOnly, LicenseReason.Expired, 0,
                string.Format(Culture, Status_Expired, Date(token.ValidUntil)));

        // Days past checkBy; zero or less means the server check is not yet due.
        var stale = today.DayNumber - token.CheckBy.DayNumber;
        // With OfflineGraceDays = 14, stale 1 to 14 still runs and stale 15 becomes read-only.
        if (stale > OfflineGraceDays)
            return Status(LicenseMode.ReadOnly, LicenseReason.OfflineTooLong, daysLeft,
                Status_OfflineTooLong);
        // Remaining grace days count today: stale = 1 shows 14 days, stale = 14 shows 1.
        if (stale > 0)
            return Status(LicenseMode.Active, LicenseReason.OfflineGrace, daysLeft,
                string.Format(Culture, Status_OfflineGrace, OfflineGraceDays - stale + 1));

        // A token ending today (daysLeft = 0) lands here with 0 days left.
        if (daysLeft <= ExpiryWarningDays)
            return Status(LicenseMode.Active, LicenseReason.ExpiresSoon, daysLeft,
                string.Format(Culture, Status_ExpiresSoon, Date(token.ValidUntil), daysLeft));

        return Status(LicenseMode.Active, LicenseReason.Active, daysLeft,
            string.Format(Culture, Status_Active, Date(token.ValidUntil)));
    }

    /// Rückwärts laufende Uhr (mehr als einen Tag vor dem zuletzt gesehenen
    /// Zeitpunkt): für den Nutzer steht die Zeit still.
    public static DateTimeOffset EffectiveNow(DateTimeOffset systemNow, DateTimeOffset? lastSeen) =>
        lastSeen is { } seen && systemNow < seen.AddDays(-1) ? seen : systemNow;

    /// Datum im deutschen Format: in jeder Rückmeldung gleich lesbar, unabhängig von
    /// der Kultur des Hosts.
    private static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", Culture);

    /// `CultureInfo.GetCultureInfo` liefert eine zwischengespeicherte,
    /// schreibgeschützte Instanz.
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("de-DE");
}
