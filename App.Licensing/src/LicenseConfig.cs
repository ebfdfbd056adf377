namespace App.Licensing;

/// <summary>
/// What the licence check is pinned to: the public key tokens must verify against, the server
/// address (null = none, so nothing is asked online) and the version sent with each call.
/// </summary>
public sealed record LicenseConfig(byte[] PublicKeySpki, Uri? ServerUrl, string AppVersion)
{
    public bool IsServerConfigured => ServerUrl is not null;
}

/// <summary>The configuration the desktop program runs with.</summary>
public static class LicenseDefaults
{
    /// <summary>Environment variable that points the program at a licence server.</summary>
    public const string ServerUrlVariable = "NORBEMEX_LICENSE_SERVER";

    /// <summary>
    /// No public key is pinned, so no token verifies and the trial rules apply; the server address
    /// comes only from <see cref="ServerUrlVariable"/> (unset: no server).
    /// </summary>
    public static LicenseConfig Create(string version) => new(
        [],
        Uri.TryCreate(Environment.GetEnvironmentVariable(ServerUrlVariable), UriKind.Absolute, out var url)
            ? url : null,
        version);
}
