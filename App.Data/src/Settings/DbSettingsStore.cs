/*
 * Persists settings as one JSON string per key in the Settings table, opening a short-lived
 * context from the factory for every call. Reads are untracked and fall back to the caller's
 * default. Writes update the existing row or insert a new one.
 */
using System.Text.Json;
using App.Core.Settings;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Settings;

public sealed class DbSettingsStore(IDbContextFactory<AppDbContext> contextFactory) : ISettingsStore
{
    public async Task<T?> GetAsync<T>(string key, T defaultValue, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entry = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            return defaultValue;
        }

        try
        {
            // Both sides use the default serializer options, so reads and writes match. A stored
            // JSON null gives defaultValue, while for a value type such as int a stored 0 comes
            // back as 0. Only JsonException is caught, so database errors still reach the caller.
            return JsonSerializer.Deserialize<T>(entry.ValueJson) ?? defaultValue;
        }
        catch (JsonException)
        {
            return defaultValue; // beschädigter Wert ist nie ein Absturz
        }
    }

    public async Task SetAsync<T>(string key, T value, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var json = JsonSerializer.Serialize(value);
        // This lookup is tracked, so changing ValueJson below is picked up by SaveChangesAsync as
        // an update.
        var entry = await db.Settings.FirstOrDefaultAsync(s => s.Key == key, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            db.Settings.Add(new SettingEntry { Key = key, ValueJson = json });
        }
        else
        {
            entry.ValueJson = json;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Ein gespeicherter Einstellungswert, als JSON abgelegt.</summary>
public sealed class SettingEntry
{
    public required string Key { get; set; }
    public required string ValueJson { get; set; }
    public DateTime UpdatedAt { get; set; }
}
