/*
 * Shows the licence state that LicenseManager reports and runs its activate, deactivate and check
 * actions. Each action clears ErrorMessage, calls the manager, then calls Load so that status,
 * message and details reflect the new state. Only after that does it set its own result text. The
 * device-name preference is read in Load and written back through OnSendDeviceNameChanged.
 */
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>
/// The licence tab: status of trial or licence, activating and deactivating a key on this
/// device and checking with the server, all through <see cref="LicenseManager"/>.
/// </summary>
public sealed partial class LicenseViewModel(LicenseManager licenses, IDeviceIdentity device, DialogService dialogs) : ObservableObject
{
    /// <summary>True while Load shows the stored preference, so it is not written back.</summary>
    private bool _loading;

    [ObservableProperty] public partial string StatusText { get; set; } = "";
    [ObservableProperty] public partial string Message { get; set; } = "";
    [ObservableProperty] public partial string DetailsText { get; set; } = "";
    [ObservableProperty] public partial string? ErrorMessage { get; set; }
    [ObservableProperty] public partial string Key { get; set; } = "";
    [ObservableProperty] public partial bool SendDeviceName { get; set; }

    public string DeviceName => device.DeviceName;

    public void Load()
    {
        var status = licenses.GetStatus();
        // Any mode other than Trial or Active shows the read-only text.
        StatusText = status.Mode switch
        {
            LicenseMode.Trial => Strings.License_Mode_Trial,
            LicenseMode.Active => Strings.License_Mode_Active,
            _ => Strings.License_Mode_ReadOnly,
        };
        Message = status.Message;
        // Edition and licensee only for a licence; a trial shows its last day.
        var details = new List<string>();
        if (status.IsLicensed)
        {
            details.Add(Editions.DisplayName(status.ProductEdition));
            if (!string.IsNullOrWhiteSpace(status.CustomerName)) details.Add(status.CustomerName);
        }
        // Details are joined with " · ", for example edition, customer name and the validity line
        // formatted dd.MM.yyyy. An empty list gives an empty text.
        if (status.ValidUntil is { } until) details.Add($"{Strings.Doc_ValidUntil} {until:dd.MM.yyyy}");
        DetailsText = string.Join(" · ", details);
        // Without the flag, the generated setter would call OnSendDeviceNameChanged and store the
        // value that was just read.
        _loading = true;
        SendDeviceName = licenses.State.SendDeviceName;
        _loading = false;
    }

    partial void OnSendDeviceNameChanged(bool value)
    {
        if (!_loading) licenses.SetSendDeviceName(value);
    }

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        ErrorMessage = null;
        try
        {
            // force: true checks now even when no check is due. Load runs afterwards whether or
            // not the check failed.
            await licenses.RefreshIfDueAsync(force: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License check failed");
            ErrorMessage = LicenseManager.Message("network");
        }
        Load();
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        ErrorMessage = null;
        var result = await licenses.ActivateAsync(Key);
        // Load comes first because it overwrites Message with the status message. The activation
        // result is set after it, so the result stays visible.
        Load();
        if (result.Ok)
        {
            // The key is cleared only on success, so a mistyped key stays in the box to be
            // corrected.
            Key = "";
            Message = result.Message;
        }
        else
        {
            ErrorMessage = result.Message;
        }
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        // Nothing changes unless the user confirms.
        if (!await dialogs.ConfirmAsync(Strings.License_DeactivateTitle, Strings.License_DeactivateMessage, Strings.License_Deactivate))
        {
            return;
        }
        ErrorMessage = null;
        var result = await licenses.DeactivateAsync();
        Load();
        if (result.Ok) Message = result.Message;
        else ErrorMessage = result.Message;
    }
}
