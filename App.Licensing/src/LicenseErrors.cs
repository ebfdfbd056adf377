/*
 * Collects license error codes as lowercase snake_case string constants. Any comparison sees the
 * string value, not the constant name, so renaming a constant is harmless but editing a value is
 * not.
 */
namespace App.Licensing;

/// <summary>
/// Stable error codes.
/// </summary>
public static class LicenseErrors
{
    public const string InvalidKey = "invalid_key";
    public const string TooManyDevices = "too_many_devices";
    public const string Expired = "expired";
    public const string Revoked = "revoked";
    public const string NotActivated = "not_activated";
    public const string RateLimited = "rate_limited";
    public const string BadRequest = "bad_request";
    public const string ServerError = "server_error";
    public const string Network = "network";
    public const string NotConfigured = "not_configured";
}
