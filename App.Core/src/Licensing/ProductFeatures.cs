namespace App.Core.Licensing;

/// <summary>
/// The single source for feature-key strings. <see cref="ProductFeature"/> is the
/// only language the rest of the app speaks; the strings live here and only here.
/// </summary>
public static class ProductFeatures
{
    /// <summary>
    /// An enum value without a key throws, so a new feature cannot silently map to a missing
    /// string. These strings are the stored keys, so renaming one changes which feature it names.
    /// </summary>
    public static string Key(ProductFeature feature) => feature switch
    {
        ProductFeature.Projects => "projects",
        ProductFeature.Costing => "costing",
        ProductFeature.BillingAssistant => "billing-assistant",
        ProductFeature.AdvancedReports => "advanced-reports",
        ProductFeature.BankImport => "bank-import",
        ProductFeature.Calendar => "calendar",
        ProductFeature.TimeTracking => "time-tracking",
        ProductFeature.TradeImports => "trade-imports",
        ProductFeature.MultiUser => "multi-user",
        _ => throw new ArgumentOutOfRangeException(nameof(feature), feature, null),
    };
}
