namespace App.Licensing;

/// Wo der Lizenzzustand bleibt — Datei im echten Betrieb.
/// <summary>Persists the last verified license state.</summary>
public interface ILicenseStore
{
    /// <summary>
    /// Must return a usable state even when nothing is stored yet.
    /// Returns the last state passed to Save.
    /// </summary>
    LicenseState Load();
    /// <summary>
    /// Saving replaces the whole stored state.
    /// Callers persist the last verified license state through this.
    /// </summary>
    void Save(LicenseState state);
}
