using App.Core.Licensing;
using App.Licensing;

namespace App.Desktop.Services;

/// <summary>Answers feature questions from the current licence status (Pro and the trial have all features).</summary>
public sealed class DesktopFeatureGate(LicenseManager licenses) : IFeatureGate
{
    public bool IsEnabled(ProductFeature feature) => licenses.GetStatus().Has(feature);

    public string? BlockedReason(ProductFeature feature) => licenses.GetStatus().FeatureBlockedReason(feature);
}
