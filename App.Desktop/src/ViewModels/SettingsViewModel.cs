/*
 * Drives the settings menu: choosing among three themes, showing the data folder and the product
 * and version, opening that folder in Explorer and reopening the setup wizard. Load selects the
 * option that matches the current theme while _loading is set, so the change handler neither
 * reapplies nor saves it. A choice the user makes is applied at once and saved without being
 * awaited; a failed save is logged and reported in a message box. SetupStep is a plain record
 * describing one wizard step.
 */
using App.Core;
using App.Core.Settings;
using App.Data;
using App.Desktop.Services;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Diagnostics;

namespace App.Desktop.ViewModels;

/// <summary>
/// One of the possible appearance settings.
/// </summary>
public sealed record ThemeOption(ThemePreference Value, string Label)
{
    /// <summary>
    /// Controls that show an item through ToString display the localized Label rather than the
    /// record's generated text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Backs the settings menu.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly ThemeService _themeService;
    private readonly DataPaths _paths;
    private readonly IServiceProvider _services;
    /// <summary>
    /// True only during Load, so that programmatic selection is not treated as a user change.
    /// </summary>
    private bool _loading;

    public SettingsViewModel(
        ISettingsStore settings, ThemeService themeService,
        DataPaths paths, IServiceProvider services)
    {
        _settings = settings;
        _themeService = themeService;
        _paths = paths;
        _services = services;
        ThemeOptions =
        [
            new(ThemePreference.System, Strings.Settings_Theme_System),
            new(ThemePreference.Light, Strings.Settings_Theme_Light),
            new(ThemePreference.Dark, Strings.Settings_Theme_Dark)
        ];
    }

    public IReadOnlyList<ThemeOption> ThemeOptions { get; }

    /// <summary>
    /// Null until Load runs, which is why the change handler also checks for null.
    /// </summary>
    [ObservableProperty] private ThemeOption _selectedTheme = null!;

    public string DataFolder => _paths.Root;

    public string ProductName => AppInfo.ProductName;
    public string VersionText => string.Format(Strings.Settings_Version, AppInfo.Version);

    public void Load()
    {
        _loading = true;
        // First throws if the current theme matches none of the three options.
        SelectedTheme = ThemeOptions.First(o => o.Value == _themeService.Current);
        _loading = false;
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        // The path is quoted so that a folder name with spaces reaches Explorer as a single
        // argument.
        Process.Start(new ProcessStartInfo("explorer.exe",
            $"\"{_paths.Root}\"") 
            { UseShellExecute = true });
    }

    [RelayCommand]
    private void RunSetupAgain()
    {
        // Resolved from the container on each call. With the main window as owner, the wizard
        // opens modally over it, and ShowDialog blocks until the wizard closes.
        var window = _services.GetRequiredService<Views.SetupWizardWindow>();
        window.Owner = System.Windows.Application.Current.MainWindow;
        window.ShowDialog();
    }

    /// <summary>
    /// Catches every exception, because the caller discards the task and a fault would otherwise go
    /// unobserved and unreported.
    /// </summary>
    private async Task SaveAsync<T>(string key, T value)
    {
        try
        {
            await _settings.SetAsync(key, value);
        }
        catch (Exception e)
        {
            Log.Error(e, "Saving setting {Key} failed", key);
            System.Windows.MessageBox.Show(
                    Strings.Error_SaveSettingFailed,
                    Strings.Error_Title,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
        }
    }

    partial void OnSelectedThemeChanged(ThemeOption value)
    {
        // Skips the programmatic selection made by Load, and a null value before any selection.
        if (_loading || value is null) return;
        _themeService.Apply(value.Value);
        // The theme is already applied before the save finishes, and a failed save does not undo
        // it.
        _ = SaveAsync(SettingKeys.Theme, value.Value);
    }
}

/// <summary>
/// One step of the setup wizard in the desktop app.
/// </summary>
public sealed record SetupStep(string Title, string Text, bool HasInput);
