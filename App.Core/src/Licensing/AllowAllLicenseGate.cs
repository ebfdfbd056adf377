namespace App.Core.Licensing;

/// <summary>
/// The gate that never blocks finalizing.
/// </summary>
public sealed class AllowAllLicenseGate : ILicenseGate
{
    /// <summary>
    /// The gate holds no state, so one shared instance is enough.
    /// </summary>
    public static readonly AllowAllLicenseGate Instance = new();

    public string? FinalizeBlockedReason() => null;
}
