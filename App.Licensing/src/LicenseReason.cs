namespace App.Licensing;

/// <summary>Why the mode is what it is. Mapped to text in the Resources module.</summary>
public enum LicenseReason
{
    /// <summary>
    /// Each reason maps to a Status_* text in LicenseTexts, with TrialRunning mapping to
    /// Status_Trial.
    /// </summary>
    TrialRunning,
    TrialOver,
    Active,
    ExpiresSoon,
    Expired,
    Revoked,
    /// <summary>
    /// OfflineGrace and OfflineTooLong pair with Status_OfflineGrace and Status_OfflineTooLong.
    /// </summary>
    OfflineGrace,
    OfflineTooLong
}
