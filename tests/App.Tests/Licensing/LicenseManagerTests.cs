/*
 * Tests LicenseManager with an in-memory store, a fixed device identity and a settable clock, all
 * defined at the end of the file. The tests cover: starting the trial on the first status query;
 * mapping activation failures to LicenseTexts messages; and accepting a token only if it is signed
 * with the configured public key and bound to the current device hash. A forced refresh that
 * reports revocation changes the stored status.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using App.Licensing;
using App.Licensing.Resources;

namespace App.Tests.Licensing;

public class LicenseManagerTests
{
    /// <summary>
    /// The key is lower case with mixed spaces and a dash; the activation test expects the API to
    /// receive it as upper-case groups joined by dashes.
    /// </summary>
    private const string Key = "abcd efgh-ijkl mnop";
    private readonly MemoryStore _store = new();
    /// <summary>
    /// The manager and the test share this clock, so the test can move time.
    /// </summary>
    private readonly Clock _clock = new(new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero));

    [Fact]
    public void GetStatus_StartsTrialOnFirstRun_ClockSetBackDoesNotExtendIt()
    {
        // No API is given, so the trial is handled without a server.
        var manager = new LicenseManager(_store, null, new Device("dev-1"), LicenseDefaults.Create("1.0.0"), _clock);

        Assert.Equal(30, manager.GetStatus().DaysLeft);
        Assert.NotNull(_store.State.TrialStart);
        _clock.Now = _clock.Now.AddDays(10);
        // Ten days later, 20 days are left.
        Assert.Equal(20, manager.GetStatus().DaysLeft);
        _clock.Now = _clock.Now.AddDays(-5);
        // Setting the clock back five days leaves the count at 20 instead of raising it.
        Assert.Equal(20, manager.GetStatus().DaysLeft);
    }

    [Fact]
    public async Task Activate_RefusedByLicenseServerStandIn()
    {
        // Port 0 lets the OS pick a free port, which is released at once so the HTTP listener can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using HttpListener server = RefusingLicenseServer.Start(port);
        using var http = new HttpClient();
        var config = new LicenseConfig([], new Uri($"http://127.0.0.1:{port}"), "1.0.0");
        var manager = new LicenseManager(_store, new HttpLicenseApi(http, config.ServerUrl!), new Device("dev-1"), config, _clock);

        LicenseActionResult refused = await manager.ActivateAsync(Key);

        Assert.False(refused.Ok);
        Assert.Equal(LicenseTexts.Error_InvalidKey, refused.Message);
        // A refused activation stores no token.
        Assert.Null(_store.State.Token);
        // A key too short for the format gets the format message, not a server answer.
        Assert.Equal(LicenseTexts.Error_KeyFormat, (await manager.ActivateAsync("1234")).Message);
        // A config from LicenseDefaults gives the not-configured error, even though an API object
        // is present.
        var unconfigured = new LicenseManager(_store, new HttpLicenseApi(http, config.ServerUrl!),
            new Device("dev-1"), LicenseDefaults.Create("1.0.0"), _clock);
        Assert.Equal(LicenseTexts.Error_NotConfigured, (await unconfigured.ActivateAsync(Key)).Message);
        // Once the listener stops, the same request fails with the network message.
        server.Stop();
        Assert.Equal(LicenseTexts.Error_Network, (await manager.ActivateAsync(Key)).Message);
    }

    [Fact]
    public async Task Activate_AcceptsOnlyTokenSignedWithPinnedKeyForThisDevice()
    {
        // Two P-256 keys are created, and only the first one's public key goes into the config.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var config = new LicenseConfig(key.ExportSubjectPublicKeyInfo(), new Uri("http://license.test/"), "1.0.0");
        var api = new IssuingApi();
        var manager = new LicenseManager(_store, api, new Device("dev-1"), config, _clock);

        // There are three attempts: the right key with the wrong device, the wrong key with the
        // right device, then both right. Only the last succeeds.
        api.Next = new LicenseApiResult(true, Sign(key, "dev-2"));
        Assert.False((await manager.ActivateAsync(Key)).Ok);
        api.Next = new LicenseApiResult(true, Sign(foreignKey, "dev-1"));
        Assert.False((await manager.ActivateAsync(Key)).Ok);
        api.Next = new LicenseApiResult(true, Sign(key, "dev-1"));
        Assert.True((await manager.ActivateAsync(Key)).Ok);
        Assert.Equal("ABCD-EFGH-IJKL-MNOP", api.LastKey);
        Assert.Equal(LicenseReason.Active, manager.GetStatus().Reason);

        // The same stored token counts as none on another machine.
        var elsewhere = new LicenseManager(_store, api, new Device("dev-2"), config, _clock);
        // Under another device hash, the status falls back to the running trial.
        Assert.Equal(LicenseReason.TrialRunning, elsewhere.GetStatus().Reason);

        // The forced refresh gets a Revoked error, and the status becomes revoked.
        api.Next = new LicenseApiResult(false, Error: LicenseErrors.Revoked);
        await manager.RefreshIfDueAsync(force: true);
        Assert.Equal(LicenseReason.Revoked, manager.GetStatus().Reason);
    }

    /// <summary>
    /// CheckBy lies a week after the clock's time and ValidUntil a year after it, so the token
    /// evaluates as active.
    /// </summary>
    private string Sign(ECDsa key, string deviceHash) => LicenseTokenCodec.Sign(new LicenseToken
    {
        LicenseId = "L-1", Edition = "pro", DeviceHash = deviceHash, IssuedAt = _clock.Now,
        ValidUntil = new DateOnly(2027, 6, 1), CheckBy = new DateOnly(2026, 6, 8),
    }, key);

    /// <summary>
    /// Every call returns whatever Next holds at that moment, and activation also records the key
    /// it was sent.
    /// </summary>
    private sealed class IssuingApi : ILicenseApi
    {
        public LicenseApiResult Next = new(false);
        public string? LastKey;

        public Task<LicenseApiResult> ActivateAsync(string key, string deviceHash, string? deviceName,
            string appVersion, CancellationToken cancellationToken = default)
        {
            LastKey = key;
            return Task.FromResult(Next);
        }

        public Task<LicenseApiResult> RefreshAsync(string licenseId, string deviceHash, string appVersion,
            CancellationToken cancellationToken = default) => Task.FromResult(Next);

        public Task<LicenseApiResult> DeactivateAsync(string licenseId, string deviceHash,
            CancellationToken cancellationToken = default) => Task.FromResult(Next);

        public Task<LicenseApiResult> TrialAsync(string deviceHash, string appVersion,
            CancellationToken cancellationToken = default) => Task.FromResult(Next);
    }
}

/// <summary>
/// Save replaces the held reference, and Load returns that same object.
/// </summary>
internal sealed class MemoryStore : ILicenseStore
{
    public LicenseState State = new();
    public LicenseState Load() => State;
    public void Save(LicenseState state) => State = state;
}

internal sealed record Device(string DeviceHash, string DeviceName = "Büro-PC") : IDeviceIdentity;

/// <summary>
/// A TimeProvider whose UTC time is the public Now field, which tests move by assignment.
/// </summary>
internal sealed class Clock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now = now;
    public override DateTimeOffset GetUtcNow() => Now;
}
