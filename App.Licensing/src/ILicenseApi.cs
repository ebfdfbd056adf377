/*
 * Declares the four asynchronous license-service calls. Activation sends the key with the device
 * hash. Refresh and deactivation identify the license by id. A trial claim sends only the device
 * hash and app version.
 */
namespace App.Licensing;

public interface ILicenseApi
{
    Task<LicenseApiResult> ActivateAsync(
        string key, string deviceHash, string? deviceName, string appVersion,
        CancellationToken cancellationToken = default);

    Task<LicenseApiResult> RefreshAsync(
        string licenseId, string deviceHash, string appVersion,
        CancellationToken cancellationToken = default);

    Task<LicenseApiResult> DeactivateAsync(
        string licenseId, string deviceHash,
        CancellationToken cancellationToken = default);

    /// <summary>Claims this machine's trial.</summary>
    Task<LicenseApiResult> TrialAsync(
        string deviceHash, string appVersion,
        CancellationToken cancellationToken = default);
}
