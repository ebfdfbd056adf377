using System.Security.Cryptography;
using App.Licensing.Resources;

namespace App.Licensing;

/// <summary>
/// Headless licence core: activation, local verification, weekly refresh and the persisted
/// state. No UI – the host decides what to do with the resulting <see cref="LicenseStatus"/>.
///
/// Threading: <see cref="GetStatus"/> and all state updates are serialised by an internal
/// gate.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>Minimum time between two online refreshes.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromDays(7);

    private readonly ILicenseStore _store;
    private readonly ILicenseApi? _api;
    private readonly IDeviceIdentity _device;
    private readonly LicenseConfig _config;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();

    public LicenseManager(
        ILicenseStore store,
        ILicenseApi? api,
        IDeviceIdentity device,
        LicenseConfig config,
        TimeProvider? clock = null)
    {
        _store = store;
        _api = api;
        _device = device;
        _config = config;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Raised after every state change that may alter <see cref="GetStatus"/>.</summary>
    public event EventHandler? StatusChanged;

    public LicenseConfig Config => _config;

    /// <summary>Current persisted state (for UI display like "your licence is valid until…").</summary>
    public LicenseState State => _store.Load();

    /// <summary>
    /// Evaluates the trial/licence state and maintains the clock-rollback marker. Cheap and
    /// local – safe to call from any thread, often and without network.
    /// </summary>
    public LicenseStatus GetStatus()
    {
        lock (_gate)
        {
            var state = _store.Load();
            var now = _clock.GetLocalNow();
            // The date is taken from the rollback-guarded time, so turning the system clock back
            // can neither shorten nor extend the trial as seen here.
            var effectiveNow = LicenseEvaluator.EffectiveNow(now, state.LastSeen);
            var today = DateOnly.FromDateTime(effectiveNow.Date);
            var dirty = false;

            // The first launch starts the trial (offline, no network needed).
            if (state.TrialStart is null)
            {
                // Only written when missing, so later launches never move the trial start; a
                // server-reported earlier start may still replace it in ReportTrialAsync.
                state = state with { TrialStart = today };
                dirty = true;
            }

            // Monotonic "last seen" marker. Written only forwards to keep disk writes rare.
            if (state.LastSeen is null || effectiveNow > state.LastSeen.Value)
            {
                state = state with { LastSeen = effectiveNow };
                dirty = true;
            }

            if (dirty)
            {
                _store.Save(state);
            }

            var token = ValidToken(state.Token);
            // TrialStart is non-null here because the block above fills it before this point.
            return LicenseEvaluator.Evaluate(token, state.TrialStart!.Value, today, state.Revoked);
        }
    }

    /// <summary>
    /// Returns the persisted token only when its signature verifies against the pinned key
    /// AND it belongs to this device. A token lifted from another machine therefore never
    /// counts.
    /// </summary>
    public LicenseToken? ValidToken(string? token)
    {
        var parsed = LicenseTokenCodec.Verify(token, _config.PublicKeySpki);
        // A signed token for a different device hash is treated exactly like no token at all.
        if (parsed is null || parsed.DeviceHash != _device.DeviceHash)
        {
            return null;
        }

        return parsed;
    }

    /// <summary>Activates <paramref name="input"/> on this machine.</summary>
    public async Task<LicenseActionResult> ActivateAsync(
        string input, CancellationToken cancellationToken = default)
    {
        var key = LicenseKey.Normalize(input);
        if (key is null)
        {
            return new LicenseActionResult(false, LicenseTexts.Error_KeyFormat);
        }

        if (_api is null || !_config.IsServerConfigured)
        {
            return new LicenseActionResult(false, Message("not_configured"));
        }

        var state = _store.Load();
        var result = await _api.ActivateAsync(
            key, _device.DeviceHash, state.SendDeviceName ? _device.DeviceName : null, _config.AppVersion, cancellationToken);

        // Never trust a 200 blindly – the token itself has to verify against the pinned key.
        if (!result.Ok || ValidToken(result.Token) is not { } token)
        {
            return new LicenseActionResult(
                false, Message(result.Error ?? "server_error"));
        }

        // The stored token is the raw server string, kept only after it has verified against the
        // pinned key and this device.
        Update(s => s with
        {
            Token = result.Token,
            Revoked = false,
            LastRefresh = _clock.GetLocalNow()
        });

        return new LicenseActionResult(
            true,
            string.Format(LicenseTexts.Activated, token.ValidUntil.ToString("dd.MM.yyyy")));
    }

    /// <summary>Deactivates this machine; the licence can then be used elsewhere.</summary>
    public async Task<LicenseActionResult> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var state = _store.Load();
        if (ValidToken(state.Token) is not { } token)
        {
            return new LicenseActionResult(false, LicenseTexts.Error_NoLicense);
        }

        if (_api is null || !_config.IsServerConfigured)
        {
            return new LicenseActionResult(false, Message("not_configured"));
        }

        var result = await _api.DeactivateAsync(
            token.LicenseId, _device.DeviceHash, cancellationToken);

        // `not_activated` is already the desired end state – clean the local token up too.
        if (!result.Ok && result.Error != "not_activated")
        {
            return new LicenseActionResult(false, Message(result.Error));
        }

        Update(s => s with { Token = null, Revoked = false });
        return new LicenseActionResult(true, LicenseTexts.Deactivated);
    }

    /// <summary>
    /// Checks the persisted licence with the server at most once per
    /// <see cref="RefreshInterval"/> (or always, with <paramref name="force"/>). Failures are
    /// swallowed unless the server revoked or removed the activation – an offline week may
    /// never lock the user out.
    ///
    /// Without a licence we still *report* the trial (once): a torn-down install would
    /// otherwise never appear in the operator's view.
    /// </summary>
    public async Task RefreshIfDueAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        var state = _store.Load();
        if (_api is null || !_config.IsServerConfigured)
        {
            return;
        }

        if (ValidToken(state.Token) is not { } token)
        {
            await ReportTrialAsync(state, cancellationToken);
            return;
        }

        // Without a recorded LastRefresh the check is always due, even when not forced.
        if (!force && state.LastRefresh is { } lastRefresh
            && _clock.GetLocalNow() - lastRefresh < RefreshInterval)
        {
            return;
        }

        var result = await _api.RefreshAsync(
            token.LicenseId, _device.DeviceHash, _config.AppVersion, cancellationToken);

        // A successful response whose token fails verification falls through every branch and
        // changes nothing.
        if (result.Ok && ValidToken(result.Token) is not null)
        {
            Update(s => s with
            {
                Token = result.Token,
                Revoked = false,
                LastRefresh = _clock.GetLocalNow()
            });
        }
        else if (result.Error == "revoked")
        {
            // The token is kept; the Revoked flag is what the evaluator sees, and a later
            // successful refresh or activation clears it.
            Update(s => s with { Revoked = true, LastRefresh = _clock.GetLocalNow() });
        }
        else if (result.Error == "not_activated")
        {
            // The operator removed the machine – drop the local token.
            Update(s => s with { Token = null, LastRefresh = _clock.GetLocalNow() });
        }
    }

    /// <summary>Store the preference for the next activation / refresh call.</summary>
    public void SetSendDeviceName(bool value) => Update(s => s with { SendDeviceName = value });

    /// <summary>
    /// Registers this still-unlicensed install with the server so the operator has an
    /// overview. Strictly best effort: a failure changes nothing, and the running trial
    /// never depends on it. There is deliberately no revocation path here.
    /// </summary>
    private async Task ReportTrialAsync(LicenseState state, CancellationToken cancellationToken)
    {
        // LastRefresh doubles as the "already reported" marker, so an unlicensed install reports
        // at most once after a successful call; a failed call is retried on the next refresh.
        if (state.LastRefresh is not null)
        {
            return;
        }

        // The non-null assertion holds because the only caller has already returned when the API
        // is null.
        var result = await _api!.TrialAsync(_device.DeviceHash, _config.AppVersion, cancellationToken);
        if (!result.Ok)
        {
            return;
        }

        Update(s =>
        {
            // Setting LastRefresh also stops any further trial reports from this install.
            var updated = s with { LastRefresh = _clock.GetLocalNow() };

            // Carry the server's trial start forward only when it sharpens ours – otherwise
            // a reinstall would restart the trial.
            if (result.TrialStart is { } serverStart && (s.TrialStart is null || serverStart < s.TrialStart))
            {
                updated = updated with { TrialStart = serverStart };
            }

            return updated;
        });
    }

    /// <summary>
    /// The change runs on a freshly loaded state inside the gate, so concurrent updates and
    /// GetStatus never overwrite each other with stale copies.
    /// </summary>
    private void Update(Func<LicenseState, LicenseState> change)
    {
        lock (_gate)
        {
            _store.Save(change(_store.Load()));
        }

        // Raised outside the gate so handlers may call GetStatus without deadlocking, and only
        // after the save has completed.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Map an error code to a user-facing message.</summary>
    public static string Message(string? error) => error switch
    {
        "invalid_key" => LicenseTexts.Error_InvalidKey,
        "too_many_devices" => LicenseTexts.Error_TooManyDevices,
        "expired" => LicenseTexts.Error_Expired,
        "revoked" => LicenseTexts.Error_Revoked,
        "rate_limited" => LicenseTexts.Error_RateLimited,
        "network" => LicenseTexts.Error_Network,
        "not_configured" => LicenseTexts.Error_NotConfigured,
        "not_activated" => LicenseTexts.Error_NotActivated,
        _ => LicenseTexts.Error_Server,
    };
}
