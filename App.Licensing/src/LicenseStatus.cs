using App.Core;
using App.Core.Licensing;
using static App.Licensing.Resources.LicenseTexts;

namespace App.Licensing;

/// Das Urteil über den Lizenzzustand — ob der Jahresabschluss abgeschlossen werden
/// darf, und der Text der Rückmeldung.
public sealed record LicenseStatus(
    LicenseMode Mode,
    LicenseReason Reason,
    int? DaysLeft,
    DateOnly? ValidUntil,
    string? CustomerName,
    string? Edition,
    string Message)
{
    /// <summary>
    /// Every mode except ReadOnly may finalize, so a running trial and an offline grace period may
    /// finalize too.
    /// </summary>
    public bool CanFinalize => Mode != LicenseMode.ReadOnly;

    /// Die Aufforderung, eine Lizenz zu besorgen oder zu verlängern.
    public bool ShowRenew => Reason is LicenseReason.TrialRunning or LicenseReason.TrialOver
        or LicenseReason.ExpiresSoon or LicenseReason.Expired;

    /// <summary>
    /// Every non-trial reason counts as licensed, including Expired, Revoked and OfflineTooLong.
    /// </summary>
    public bool IsLicensed => Reason is not (LicenseReason.TrialRunning or LicenseReason.TrialOver);

    /// Die Edition der Lizenz; ohne Angabe der Standardwert der Edition.
    public ProductEdition ProductEdition { get; init; }

    /// Die vom Angebot abgeleiteten Funktionsschlüssel — standardmäßig keine.
    public IReadOnlyList<string> Features { get; init; } = [];

    /// Lässt sich diese Funktion gerade nutzen?
    public bool Has(ProductFeature feature) =>
        ProductEdition == ProductEdition.Pro
        || Features.Contains(ProductFeatures.Key(feature), StringComparer.OrdinalIgnoreCase);

    /// Der Hinweis, warum diese Funktion in der aktuellen Ausstattung nicht
    /// verfügbar ist — `null`, wenn sie genutzt werden kann.
    public string? FeatureBlockedReason(ProductFeature feature) =>
        Has(feature) ? null : string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Feature_Blocked,
            FeatureName(feature), AppInfo.ProductName);

    /// Der Anzeigename der Funktion aus den Ressourcen (Schlüssel `Feature_<Name>`),
    /// sonst der Name des Enum-Werts.
    public static string FeatureName(ProductFeature feature) =>
        Resources.LicenseTexts.ResourceManager.GetString(
            "Feature_" + feature.ToString(), System.Globalization.CultureInfo.CurrentCulture)
        ?? feature.ToString();
}
