using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace App.Licensing;

/// <summary>
/// The licence server over HTTP: each call POSTs a JSON body to "activate", "refresh",
/// "deactivate" or "trial" below <c>baseUrl</c>. A success status is Ok with the body's
/// "token" / "trialStart"; a refusal carries the body's "error" code, or one derived from the
/// status. No connection or a timeout gives <see cref="LicenseErrors.Network"/>; only the
/// caller's own cancellation throws.
/// </summary>
public sealed class HttpLicenseApi(HttpClient http, Uri baseUrl) : ILicenseApi
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // A base without a trailing slash would otherwise lose its last segment.
    private readonly Uri _root = baseUrl.AbsoluteUri.EndsWith('/') ? baseUrl : new Uri(baseUrl.AbsoluteUri + "/");

    public Task<LicenseApiResult> ActivateAsync(
        string key, string deviceHash, string? deviceName, string appVersion,
        CancellationToken cancellationToken = default)
        => PostAsync("activate", new { key, deviceHash, deviceName, appVersion }, cancellationToken);

    public Task<LicenseApiResult> RefreshAsync(
        string licenseId, string deviceHash, string appVersion,
        CancellationToken cancellationToken = default)
        => PostAsync("refresh", new { licenseId, deviceHash, appVersion }, cancellationToken);

    public Task<LicenseApiResult> DeactivateAsync(
        string licenseId, string deviceHash,
        CancellationToken cancellationToken = default)
        => PostAsync("deactivate", new { licenseId, deviceHash }, cancellationToken);

    public Task<LicenseApiResult> TrialAsync(
        string deviceHash, string appVersion,
        CancellationToken cancellationToken = default)
        => PostAsync("trial", new { deviceHash, appVersion }, cancellationToken);

    private async Task<LicenseApiResult> PostAsync(
        string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(new Uri(_root, path), body, Json, cancellationToken);
            Answer? answer = null;
            try
            {
                answer = await response.Content.ReadFromJsonAsync<Answer>(Json, cancellationToken);
            }
            catch (JsonException)
            {
                // A body that is not JSON (e.g. a proxy's error page) counts like no body.
            }

            if (response.IsSuccessStatusCode)
            {
                return new LicenseApiResult(true, answer?.Token, null, answer?.TrialStart);
            }

            return new LicenseApiResult(false, Error: answer?.Error ?? response.StatusCode switch
            {
                HttpStatusCode.TooManyRequests => LicenseErrors.RateLimited,
                HttpStatusCode.BadRequest => LicenseErrors.BadRequest,
                _ => LicenseErrors.ServerError,
            });
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested
                                   && ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException without the caller's cancellation is HttpClient's timeout.
            return new LicenseApiResult(false, Error: LicenseErrors.Network);
        }
    }

    private sealed record Answer(string? Token, string? Error, DateOnly? TrialStart);
}
