namespace App.Core.Licensing;

/// <summary>Funktionen, die je nach Lizenz freigegeben sein können.</summary>
public enum ProductFeature
{
    /// <summary>
    /// Features that a license can switch on individually.
    /// </summary>
    Projects,
    Costing,
    BillingAssistant,
    AdvancedReports,
    BankImport,
    Calendar,
    TimeTracking,
    TradeImports,
    MultiUser
}

/// <summary>
/// Beantwortet, ob eine Funktion im aktuellen Lizenzstatus nutzbar ist.
/// </summary>
public interface IFeatureGate
{
    /// <summary>
    /// Should agree with BlockedReason returning null.
    /// </summary>
    bool IsEnabled(ProductFeature feature);

    /// <summary>Warum die Funktion im aktuellen Status nicht nutzbar ist; null = nutzbar.</summary>
    string? BlockedReason(ProductFeature feature);
}
