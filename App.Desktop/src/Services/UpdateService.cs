using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using App.Core;
using App.Core.Settings;
using App.Data;
using App.Data.Backup;
using Serilog;

namespace App.Desktop.Services;

/// <summary>An update that is downloaded and ready to install.</summary>
public sealed record UpdateInfo(string Version, string InstallerFile);

/// <summary>
/// Looks for a newer version, downloads it and, once the user agrees, starts its installer when
/// the program exits. Where it looks is the setting <see cref="SourceSetting"/> (a web address or
/// a folder); the source holds one file per channel, "stable.json" and "beta.json", of the form
/// <c>{"version": "1.2.0", "file": "setup-1.2.0.exe", "sha256": "…"}</c> with the installer next
/// to it. Without a source no update is ever found.
/// </summary>
public sealed class UpdateService(ISettingsStore settings, BackupService backups, DataPaths paths)
{
    public const string SourceSetting = "updates.source";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Raised when <see cref="Ready"/> or <see cref="InstallOnExit"/> changes.</summary>
    public event EventHandler? ReadyChanged;

    /// <summary>Whether an update source is set; known after the first check.</summary>
    public bool IsAvailable { get; private set; }

    /// <summary>The downloaded update waiting for the user's consent; null when there is none.</summary>
    public UpdateInfo? Ready { get; private set; }

    /// <summary>The user agreed; the installer starts when the program exits.</summary>
    public bool InstallOnExit { get; private set; }

    /// <summary>
    /// Checks the source and downloads a newer version. Without <paramref name="force"/> nothing
    /// is checked while automatic updates are off, and a postponed version is not offered again.
    /// Returns the update ready to install, or null.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(bool force = false)
    {
        var source = await settings.GetAsync<string?>(SourceSetting, null);
        IsAvailable = !string.IsNullOrWhiteSpace(source);
        if (!IsAvailable || (!force && !await settings.GetAsync(SettingKeys.UpdatesAutomatic, true)))
        {
            return null;
        }

        // Any channel other than "beta" is stable, as the settings page stores it.
        var channel = await settings.GetAsync(SettingKeys.UpdatesChannel, "stable") == "beta" ? "beta" : "stable";
        var folder = source!.Trim();
        if (!folder.EndsWith('/') && !folder.EndsWith('\\'))
        {
            folder += "/";
        }
        var feedUri = new Uri(new Uri(folder), channel + ".json");
        var feed = JsonSerializer.Deserialize<Feed>(await ReadAsync(feedUri), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (feed is null || !Version.TryParse(feed.Version, out var offered)
            || offered <= Version.Parse(AppInfo.Version) || string.IsNullOrWhiteSpace(feed.File))
        {
            return null;
        }

        if (!force && await settings.GetAsync<string?>(SettingKeys.UpdatesPostponedVersion, null) == feed.Version)
        {
            return null;
        }

        if (Ready?.Version == feed.Version)
        {
            return Ready;
        }

        var download = new Uri(feedUri, feed.File);
        var content = await ReadAsync(download);
        // A damaged or replaced download is never installed.
        if (!string.IsNullOrWhiteSpace(feed.Sha256)
            && !Convert.ToHexString(SHA256.HashData(content)).Equals(feed.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Update {feed.Version} does not match its checksum.");
        }

        var target = Path.Combine(paths.Root, "Updates");
        Directory.CreateDirectory(target);
        var file = Path.Combine(target, Path.GetFileName(download.LocalPath));
        await File.WriteAllBytesAsync(file, content);

        Ready = new UpdateInfo(feed.Version, file);
        InstallOnExit = false;
        Log.Information("Update {Version} downloaded to {File}", feed.Version, file);
        ReadyChanged?.Invoke(this, EventArgs.Empty);
        return Ready;
    }

    /// <summary>Backs the data up, then schedules the installation for the program's exit.</summary>
    public async Task AgreeAsync()
    {
        if (Ready is null)
        {
            return;
        }

        // A failed backup throws and leaves the update waiting.
        await backups.CreateAsync(BackupKind.BeforeUpdate);
        InstallOnExit = true;
        ReadyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Hides the update; this version is offered again only by a manual check.</summary>
    public async Task PostponeAsync()
    {
        if (Ready is not { } update)
        {
            return;
        }

        await settings.SetAsync(SettingKeys.UpdatesPostponedVersion, update.Version);
        Ready = null;
        InstallOnExit = false;
        ReadyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Starts the installer of an agreed update; called while the program exits.</summary>
    public void ApplyIfAgreed()
    {
        if (!InstallOnExit || Ready is not { } update || !File.Exists(update.InstallerFile))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(update.InstallerFile) { UseShellExecute = true });
            Log.Information("Installer for update {Version} started", update.Version);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Starting the installer of update {Version} failed", update.Version);
        }
    }

    private static async Task<byte[]> ReadAsync(Uri uri) =>
        uri.IsFile ? await File.ReadAllBytesAsync(uri.LocalPath) : await Http.GetByteArrayAsync(uri);

    private sealed record Feed(string? Version, string? File, string? Sha256);
}
