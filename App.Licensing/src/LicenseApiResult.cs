namespace App.Licensing;

/// <summary>
/// The answer of one licence server call. Ok carries the signed token (activate, refresh) or the
/// server's trial start (trial report); a refusal or failure carries a code from LicenseErrors.
/// </summary>
public sealed record LicenseApiResult(
    bool Ok, string? Token = null, string? Error = null, DateOnly? TrialStart = null);

/// <summary>The outcome of a licence action with the message for the user.</summary>
public sealed record LicenseActionResult(bool Ok, string Message);
