using App.Core.Domain;

namespace App.Core.Calculation;

public enum CostKind { Labor, Material, Other }

/// <summary>
/// Tax category of a cost line; ZeroRated and ReverseCharge both carry 0 %.
/// </summary>
public enum TaxCategory
{
    /// <summary>Regulärer Steuersatz</summary>
    Standard,
    /// <summary>Nullsatz, 0 %</summary>
    ZeroRated,
    /// <summary>Steuerbefreit</summary>
    Exempt,
    /// <summary>§ 13b UStG Leistung eines im Ausland ansässigen Unternehmers, 0 %</summary>
    ReverseCharge
}
