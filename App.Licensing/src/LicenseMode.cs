namespace App.Licensing;

/// <summary>What the app is allowed to do.</summary>
public enum LicenseMode
{
    /// <summary>
    /// Order determines the underlying int values, so reordering changes any persisted numeric
    /// value.
    /// </summary>
    Trial,       // trial period
    Active,      // fully unlocked
    ReadOnly     // everything can be seen, nothing can be changed
}
