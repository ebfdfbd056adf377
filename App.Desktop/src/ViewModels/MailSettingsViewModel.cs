/*
 * Fills the mail-server form from the stored account settings, then keeps host, port and security
 * in step with the From address. After a pause in typing it asks the detector for a provider, or
 * applies a preset the user picks. The _loading flag stops the change handlers from rewriting
 * fields or starting detection while values are set from code. Each command validates first, then
 * saves, tests and saves, or only tests. The password is read from the view through ReadPassword
 * and wiped through ClearPassword after a save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Core.Validation;
using App.Desktop.Resources;
using App.Mail;
using App.Mail.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>
/// VM of the mail-server settings in Settings › Integrations. Everything the address supplies is
/// detected (detect-as-you-type with a provider preset per known host); a manual override remains.
/// </summary>
public sealed partial class MailSettingsViewModel : EditorViewModel
{
    private readonly Services.MailAccount account;
    private readonly MailProviderDetector detector;
    /// <summary>
    /// While true, OnProviderChanged leaves host, port and security alone, and OnFromAddressChanged
    /// neither copies the user name nor starts detection.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Token source of the newest pending detection; each new address cancels the previous one so
    /// only the last typed value is looked up.
    /// </summary>
    private CancellationTokenSource? _detectDelay;

    public MailSettingsViewModel(Services.MailAccount account, MailProviderDetector detector)
    {
        this.account = account;
        this.detector = detector;
        // Providers[0] is the "Other" entry with an empty host, which OnProviderChanged treats as
        // "keep the current fields"; it is also the fallback selection.
        Providers = [new MailProviderPreset(MailTexts.Preset_Other, "", 587, MailSecurity.StartTls, null), .. MailProviderPreset.All];
        host = "";
        port = 587;
        fromAddress = "";
    }

    public IReadOnlyList<MailProviderPreset> Providers { get; }
    public IReadOnlyList<Option<MailSecurity>> SecurityOptions => Options.MailSecurities;

    /// <summary>Currently highlighted provider or "Custom".</summary>
    [ObservableProperty] private MailProviderPreset? provider;

    [ObservableProperty] private string host;
    [ObservableProperty] private int port;
    [ObservableProperty] private MailSecurity security;
    [ObservableProperty] private string? userName;
    [ObservableProperty] private string fromAddress;
    [ObservableProperty] private string? fromName;
    [ObservableProperty] private bool copyToSelf;
    [ObservableProperty] public partial bool HasStoredPassword { get; private set; }

    /// <summary>Sign-in hint for the detected provider ("Gmail/Workspace: ask your admin if …").</summary>
    [ObservableProperty] public partial string? ProviderHint { get; private set; }

    /// <summary>Human result of the detection, shown under the address field.</summary>
    [ObservableProperty] public partial string? DetectedText { get; private set; }

    [ObservableProperty] public partial bool IsGuess { get; private set; }
    [ObservableProperty] public partial bool IsDetecting { get; private set; }

    /// <summary>Where the detected provider's app-password page lives; null hides the link.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenHelpCommand))]
    public partial string? HelpUrl { get; private set; }

    /// <summary>Plain text of the password box (provided by the view, which owns the PasswordBox).</summary>
    public Func<string>? ReadPassword { get; set; }

    /// <summary>Wipes the password box once it has been saved.</summary>
    public Action? ClearPassword { get; set; }

    /// <summary>Fills the form from the stored settings and selects the matching provider, if any.</summary>
    public async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var settings = await account.LoadAsync();
            Host = settings.Host;
            Port = settings.Port;
            Security = settings.Security;
            UserName = settings.UserName;
            FromAddress = settings.FromAddress;
            FromName = settings.FromName;
            CopyToSelf = settings.CopyToSelf;
            HasStoredPassword = settings.ProtectedPassword is not null;
            // Matches the stored host case-insensitively against the real presets only; a host
            // that matches no preset selects "Other".
            Provider = Providers.Skip(1).FirstOrDefault(p => p.Host.Equals(settings.Host, StringComparison.OrdinalIgnoreCase))
                       ?? Providers[0];
            // Called directly because OnProviderChanged does not fire when Provider is assigned
            // the value it already holds, and hint and link must still be shown.
            ShowProvider(Provider);
        }
        finally { _loading = false; }
    }

    /// <summary>Detection follows the address as it is typed, with a short pause so a half-typed address isn't looked up.</summary>
    private async Task DetectDelayedAsync(string address)
    {
        _detectDelay?.Cancel();
        var cts = _detectDelay = new CancellationTokenSource();
        // The finally clears IsDetecting only while this call is still the newest, so a superseded
        // lookup cannot hide the indicator of a newer one.
        try
        {
            // A keystroke within 600 ms cancels this token, ending the wait through the caught
            // OperationCanceledException.
            await Task.Delay(600, cts.Token);
            // A non-null result from ValidateEmail means the address is invalid, so half-typed
            // addresses are not looked up.
            if (Identifiers.ValidateEmail(address) is not null) return;
            IsDetecting = true;
            var detected = await detector.DetectAsync(address, cts.Token);
            // Checked again because the detector can return after a newer keystroke without
            // throwing, and its stale result must not overwrite the fields.
            if (cts.IsCancellationRequested || detected is null) return;
            ApplyDetected(detected);
        }
        catch (OperationCanceledException) { }
        finally { if (ReferenceEquals(_detectDelay, cts)) IsDetecting = false; }
    }

    private void ApplyDetected(DetectedProvider detected)
    {
        // A detected preset that is not in the list, such as a guessed host, leaves match null, so
        // "Other" is selected.
        var match = Providers.FirstOrDefault(p => p.Name == detected.Preset.Name && p.Host == detected.Preset.Host);
        Host = detected.Preset.Host;
        Port = detected.Preset.Port;
        Security = detected.Preset.Security;
        // Raising _loading keeps OnProviderChanged from re-applying the selected preset over the
        // detected values set just above.
        _loading = true;
        Provider = match ?? Providers[0];
        _loading = false;
        // Shows the detected preset's hint and link even when "Other" was selected, which would
        // otherwise clear them.
        ShowProvider(detected.Preset);
        IsGuess = detected.Source == DetectionSource.Guess;
        DetectedText = detected.Source switch
        {
            DetectionSource.Domain => string.Format(Strings.Mail_Detected, detected.Preset.Name),
            DetectionSource.MailServer => string.Format(Strings.Mail_DetectedHosted, detected.Preset.Name),
            _ => string.Format(Strings.Mail_Guessed, detected.Preset.Host),
        };
    }

    private void ShowProvider(MailProviderPreset? preset)
    {
        ProviderHint = preset?.Hint;
        HelpUrl = preset?.HelpUrl;
    }

    [RelayCommand(CanExecute = nameof(HasHelp))]
    private void OpenHelp()
    {
        // UseShellExecute hands the URL to the operating system, which opens it in the default
        // browser.
        if (HelpUrl is not null) Process.Start(new ProcessStartInfo(HelpUrl) { UseShellExecute = true });
    }

    /// <summary>
    /// Re-evaluated whenever HelpUrl changes, through NotifyCanExecuteChangedFor.
    /// </summary>
    private bool HasHelp() => HelpUrl is not null;

    [RelayCommand]
    private async Task ConnectAndTestAsync()
    {
        var errors = Validate();
        if (errors.Count > 0) { ShowErrors(errors); return; }
        var password = ReadPassword?.Invoke();

        // With no typed password and none stored, the connection test is skipped and the settings
        // are saved as they are.
        if (string.IsNullOrEmpty(password) && !HasStoredPassword)
        {
            // A mailbox without authentication (an internal relay): save without a password.
            await RunAsync(() => account.SaveAsync(Current(), null), Strings.Mail_SavedWithoutPassword);
            return;
        }

        ClearMessages();
        IsBusy = true;
        try
        {
            // Testing before saving means a failed test throws past the save, so settings that
            // cannot connect are not stored.
            await account.SendTestAsync(Current(), password);
            await account.SaveAsync(Current(), string.IsNullOrEmpty(password) ? null : password);
            HasStoredPassword = true;
            ClearPassword?.Invoke();
            SuccessMessage = string.Format(Strings.Mail_Connected, FromAddress.Trim());
        }
        catch (MailException ex) // credentials, security, host — the connector names the cause
        {
            Log.Warning(ex, "Mail connection test failed");
            // The provider's sign-in hint is added to the error when one is known, since failures
            // are often sign-in problems.
            ShowErrors(ProviderHint is null ? [ex.Message] : [ex.Message, ProviderHint]);
        }
        catch (Exception ex) // DPAPI and settings store — unexpected, but must reach the screen
        {
            Log.Error(ex, "Saving mail settings failed");
            ShowErrors([Strings.Error_SaveFailed]);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var errors = Validate();
        if (errors.Count > 0) { ShowErrors(errors); return; }
        var password = ReadPassword?.Invoke();
        // RunAsync returns whether the save succeeded; only then is the password box wiped.
        if (await RunAsync(() => account.SaveAsync(Current(), string.IsNullOrEmpty(password) ? null : password), Strings.Mail_Saved))
        {
            // Stays true once a password has been stored; saving with an empty box never sets it
            // back to false.
            HasStoredPassword = HasStoredPassword || !string.IsNullOrEmpty(password);
            ClearPassword?.Invoke();
        }
    }

    public async Task<bool> SaveIfFilledAsync()
    {
        // With neither a From address nor a typed password there is nothing to save, so this
        // counts as success.
        if (string.IsNullOrWhiteSpace(FromAddress) && string.IsNullOrEmpty(ReadPassword?.Invoke())) return true;
        await SaveAsync();
        // SaveAsync reports failures through Errors, so an empty list means the save went through.
        return Errors.Count == 0;
    }

    [RelayCommand]
    private async Task SendTestAsync()
    {
        var errors = Validate();
        if (errors.Count > 0) { ShowErrors(errors); return; }
        ClearMessages();
        IsBusy = true;
        try
        {
            // Sends a test mail only; nothing is saved and the password box is kept.
            await account.SendTestAsync(Current(), ReadPassword?.Invoke());
            SuccessMessage = string.Format(Strings.Mail_TestSent, FromAddress.Trim());
        }
        catch (MailException ex)
        {
            Log.Warning(ex, "Test mail failed");
            ShowErrors([ex.Message]);
        }
        finally { IsBusy = false; }
    }

    private List<string> Validate()
    {
        List<string> errors = [];
        // A blank address fails as well as one that ValidateEmail rejects.
        if (string.IsNullOrWhiteSpace(FromAddress) || Identifiers.ValidateEmail(FromAddress) is not null)
            errors.Add(Strings.Mail_FromInvalid);
        if (string.IsNullOrWhiteSpace(Host)) errors.Add(Strings.Mail_HostMissing);
        // Only ports 1 to 65535 are valid TCP ports.
        if (Port is < 1 or > 65535) errors.Add(Strings.Mail_PortInvalid);
        return errors;
    }

    /// <summary>
    /// Trims every text value, and a blank user name or sender name becomes null.
    /// </summary>
    private MailSettings Current() => new()
    {
        Host = Host.Trim(),
        Port = Port,
        Security = Security,
        UserName = string.IsNullOrWhiteSpace(UserName) ? null : UserName.Trim(),
        FromAddress = FromAddress.Trim(),
        FromName = string.IsNullOrWhiteSpace(FromName) ? null : FromName.Trim(),
        CopyToSelf = CopyToSelf,
    };

    partial void OnProviderChanged(MailProviderPreset? value)
    {
        ShowProvider(value);
        // Choosing "Other" (empty host) keeps whatever the user typed.
        if (_loading || value is null || value.Host.Length == 0) return;
        Host = value.Host;
        Port = value.Port;
        Security = value.Security;
    }

    partial void OnFromAddressChanged(string value)
    {
        if (_loading) return;
        if (string.IsNullOrWhiteSpace(UserName) || UserName.Contains('@')) UserName = value;
        // Not awaited, so typing is not blocked; each call cancels the previous pending one.
        _ = DetectDelayedAsync(value);
    }
}
