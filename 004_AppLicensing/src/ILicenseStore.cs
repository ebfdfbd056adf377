namespace App.Licensing;

/// Wo der Lizenzzustand bleibt — Datei im echten Betrieb (ROADMAP §3.8).
public interface ILicenseStore
{
    /// <summary>
    /// Must return a usable state even when nothing is stored yet.
    /// </summary>
    LicenseState Load();
    /// <summary>
    /// Saving replaces the whole stored state.
    /// </summary>
    void Save(LicenseState state);
}
