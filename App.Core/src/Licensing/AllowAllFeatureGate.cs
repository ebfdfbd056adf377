/*
 * Implements IFeatureGate so every feature reports enabled and no blocked reason is ever given.
 */
namespace App.Core.Licensing;

/// <summary>
/// Everything enabled.
/// </summary>
public sealed class AllowAllFeatureGate : IFeatureGate
{
    public static readonly AllowAllFeatureGate Instance = new();

    public bool IsEnabled(ProductFeature feature) => true;

    /// <summary>
    /// Null means not blocked, matching IsEnabled always returning true.
    /// </summary>
    public string? BlockedReason(ProductFeature feature) => null;
}
