namespace App.Core.Licensing;

/// <summary>
/// Anwendungsweite Sperre für das Finalisieren von Dokumenten.
/// </summary>
public interface ILicenseGate
{
    /// <summary>Grund, warum gerade nichts finalisiert werden darf; null = erlaubt.</summary>
    string? FinalizeBlockedReason();
}
