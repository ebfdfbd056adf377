/*
 * Reads settings by key with a typed default value and writes them, and lists the theme choices.
 */
namespace App.Core.Settings;

public interface ISettingsStore
{
    Task<T> GetAsync<T>(string key, T defaultValue, CancellationToken cancellationToken = default);

    Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default);
}

public enum ThemePreference { System, Light, Dark }
