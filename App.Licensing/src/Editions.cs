using App.Core;

namespace App.Licensing;

/// Aus dem Token-Wert wird die Edition: "pro" ist Pro, alles andere
/// und nicht abgestempelte Lizenzen bleiben Basic.
public static class Editions
{
    /// „pro" (egal welche Schreibweise) ist Pro; alles andere — leer, „standard",
    /// Unbekanntes — ist Basic.
    public static ProductEdition Parse(string? edition) =>
        string.Equals(edition?.Trim(), "pro", StringComparison.OrdinalIgnoreCase)
            ? ProductEdition.Pro
            : ProductEdition.Basic;

    /// Der Anzeigename der Edition — leitet sich aus `AppInfo.ProductName` ab.
    public static string DisplayName(ProductEdition edition) => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        edition == ProductEdition.Pro ? Resources.LicenseTexts.Edition_Pro : Resources.LicenseTexts.Edition_Basic,
        AppInfo.ProductName);
}
