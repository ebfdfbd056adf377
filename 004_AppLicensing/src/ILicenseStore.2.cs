namespace App.Licensing;

/// <summary>Persists the last verified license state.</summary>
public interface ILicenseStore
{
    /// <summary>
    /// Returns the last state passed to Save.
    /// </summary>
    LicenseState Load();
    /// <summary>
    /// Callers persist the last verified license state through this.
    /// </summary>
    void Save(LicenseState state);
}
