/*
 * Shows the running version and the update settings, stores each settings change at once, and lets
 * the user start an update check. LoadAsync reads the stored settings into Automatic and UseBeta
 * while _loading is set, so the change handlers do not write the values just read back to the
 * store.
 */
using App.Core;
using App.Core.Settings;
using App.Desktop.Resources;
using App.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

public sealed partial class UpdatesViewModel : EditorViewModel
{
    private readonly ISettingsStore _settings;
    private readonly UpdateService _updates;

    public UpdatesViewModel(ISettingsStore settings, UpdateService updates)
    {
        _settings = settings;
        _updates = updates;
    }

    public string VersionText => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Updates_CurrentVersion, AppInfo.Version);
    public bool IsAvailable => _updates.IsAvailable;
    public bool IsNotAvailable => !IsAvailable;

    bool _loading;

    [ObservableProperty]
    public partial bool Automatic { get; set; } = true;

    [ObservableProperty]
    public partial bool UseBeta { get; set; }

    partial void OnAutomaticChanged(bool value)
    {
        if (!_loading)
        {
            // Not awaited: the setting is written in the background and the handler returns at
            // once.
            _ = _settings.SetAsync(SettingKeys.UpdatesAutomatic, value);
        }
    }

    partial void OnUseBetaChanged(bool value)
    {
        if (!_loading)
        {
            _ = _settings.SetAsync(SettingKeys.UpdatesChannel, value ? "beta" : "stable");
        }
    }

    public async Task LoadAsync()
    {
        _loading = true;
        Automatic = await _settings.GetAsync(SettingKeys.UpdatesAutomatic, true);
        var channel = await _settings.GetAsync(SettingKeys.UpdatesChannel, "stable");
        // Any stored channel other than "beta" counts as stable.
        UseBeta = channel == "beta";
        _loading = false;
    }

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        ClearMessages();
        IsBusy = true;
        try
        {
            // The check runs on a worker thread, and a null result means no update was found.
            var update = await Task.Run(() => _updates.CheckAsync(force: true));
            SuccessMessage = update is null
                ? Strings.Updates_NoneAvailable
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Updates_Ready, update.Version);
        }
        catch (Exception ex)
        {
            // The exception goes only to the log, and the user sees a general failure message.
            Log.Warning(ex, "Manual update check failed");
            ShowErrors([Strings.Updates_CheckFailed]);
        }
        finally
        {
            // This is reset in finally so that a failed check does not leave the view busy.
            IsBusy = false;
        }
    }
}
