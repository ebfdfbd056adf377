/*
 * Backs the backup screen. LoadAsync gathers the last backup time, the secondary folder, the
 * password state, the overdue flag and the list of backups from settings and the backup service.
 * The commands create a manual backup, set or clear the secondary folder, set or remove the
 * password, and restore. Most state-changing actions end by calling LoadAsync so the bound
 * properties match the service again. A restore asks for confirmation first, retries with a
 * prompted password when one is needed, and restarts the process once it succeeds.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using App.Core.Settings;
using App.Data;
using App.Data.Backup;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>Datensicherung: Stand, erneutes Sichern, Unwetter-Kopie, Passwort, Wiederherstellen.</summary>
public sealed partial class BackupViewModel : EditorViewModel
{
    private readonly BackupService _backups;
    private readonly ISettingsStore _settings;
    private readonly DataPaths _paths;
    private readonly DialogService _dialogs;

    public BackupViewModel(BackupService backups, ISettingsStore settings, DataPaths paths, DialogService dialogs)
    {
        _backups = backups;
        _settings = settings;
        _paths = paths;
        _dialogs = dialogs;
    }

    public ObservableCollection<BackupListItem> Backups { get; } = new();

    [ObservableProperty]
    public partial string LastBackupText { get; private set; } = "";

    [ObservableProperty]
    public partial string? SecondaryFolder { get; private set; }

    [ObservableProperty]
    public partial bool HasPassword { get; private set; }

    /// <summary>Die Kopie auf dem externen Datenträger liegt zu lange zurück.</summary>
    [ObservableProperty]
    public partial bool ExternalOverdue { get; private set; }

    [ObservableProperty]
    public partial int Progress { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    public partial BackupListItem? Selected { get; set; }

    public string PrimaryFolder => _paths.BackupFolder;

    // -------------------------------------------------------------------------------------------

    public async Task LoadAsync()
    {
        var lastAt = await _settings.GetAsync<DateTime?>(SettingKeys.BackupLastAt, null);
        // The time is converted to local time and always formatted with the fixed de-DE culture,
        // whatever the UI culture is.
        LastBackupText = lastAt is { } at
            ? string.Format(Strings.Backup_LastAt, at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")))
            : Strings.Backup_Never;

        SecondaryFolder = await _settings.GetAsync<string?>(SettingKeys.BackupSecondaryFolder, null);
        HasPassword = await _backups.HasPasswordAsync();
        ExternalOverdue = await _backups.IsExternalBackupOverdueAsync();

        // The list is cleared before it is refilled, so calling LoadAsync again after each action
        // never duplicates entries.
        Backups.Clear();
        foreach (var info in await _backups.ListAsync())
        {
            // A backup is labelled local only when its directory equals the primary folder,
            // ignoring case; every other location is labelled secondary.
            var where = string.Equals(Path.GetDirectoryName(info.FilePath), _paths.BackupFolder, StringComparison.OrdinalIgnoreCase)
                ? Strings.Backup_Location_Local
                : Strings.Backup_Location_Secondary;
            Backups.Add(new BackupListItem(info, where));
        }
    }

    // -------------------------------------------------------------------------------------------

    [RelayCommand]
    private async Task BackupNowAsync()
    {
        BackupResult? result = null;
        var progress = new Progress<int>(p => Progress = p);
        // The success message is passed as null because it depends on the result and is set below;
        // result stays null when RunAsync reports failure.
        var ok = await RunAsync(async () => result = await _backups.CreateAsync(BackupKind.Manual, progress), null);
        if (ok && result is { } r)
        {
            // A failed secondary copy takes precedence over a successful one; without a secondary
            // copy path the plain done message is used.
            SuccessMessage = r.SecondaryError is not null ? Strings.Backup_DoneSecondaryFailed
                : r.SecondaryCopyPath is not null ? Strings.Backup_DoneWithCopy
                : Strings.Backup_Done;
            // The message is saved before the reload and assigned again afterwards, so it is still
            // shown once the refresh finishes.
            var message = SuccessMessage;
            await LoadAsync();
            SuccessMessage = message;
        }
        // Progress is reset whether the backup succeeded or failed.
        Progress = 0;
    }

    [RelayCommand]
    private async Task ChooseSecondaryFolderAsync()
    {
        var folder = _dialogs.PickFolder(Strings.Backup_ChooseFolder);
        if (folder is null)
        {
            return;
        }
        // Both paths are compared with trailing backslashes trimmed and case ignored, so
        // "D:\Backup\" and "d:\backup" count as the same folder.
        if (string.Equals(Path.GetFullPath(folder).TrimEnd('\\'), _paths.BackupFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            ShowErrors([Strings.Backup_SecondarySameAsPrimary]);
            return;
        }

        // The new folder is stored and the property is updated before the backup runs.
        await _settings.SetAsync(SettingKeys.BackupSecondaryFolder, folder);
        SecondaryFolder = folder;
        // Die Kopie muss zum neuen Ziel — sie wird sofort angelegt.
        await BackupNowAsync();
    }

    [RelayCommand]
    private async Task ClearSecondaryFolderAsync()
    {
        // Storing null removes the folder; LoadAsync then reads the cleared setting back into
        // SecondaryFolder.
        await _settings.SetAsync<string?>(SettingKeys.BackupSecondaryFolder, null);
        await LoadAsync();
    }

    /// <summary>Pflegt (oder ändert) das Sicherungs-Passwort.</summary>
    public async Task SetPasswordAsync(string password, string repeat)
    {
        // The length check runs before the comparison, so a seven-character password is rejected
        // even if both entries match.
        if (password.Length < 8)
        {
            ShowErrors([Strings.Backup_PasswordTooShort]);
            return;
        }
        if (password != repeat)
        {
            ShowErrors([Strings.Backup_PasswordMismatch]);
            return;
        }

        var ok = await RunAsync(() => _backups.SetPasswordAsync(password), Strings.Backup_PasswordSet);
        if (ok)
        {
            HasPassword = true;
        }
    }

    [RelayCommand]
    private async Task RemovePasswordAsync()
    {
        // Passing null to SetPasswordAsync removes the password.
        var ok = await RunAsync(() => _backups.SetPasswordAsync(null), Strings.Backup_PasswordRemoved);
        if (ok)
        {
            HasPassword = false;
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // The folder path is quoted so that paths containing spaces reach explorer as a single
        // argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_paths.BackupFolder}\"") { UseShellExecute = true });
    }

    // -------------------------------------------------------------------------------------------

    [RelayCommand]
    private async Task RestoreFromFileAsync()
    {
        var file = _dialogs.OpenFile(DialogService.BackupFilter, Strings.Backup_RestoreFromFile);
        if (file is null)
        {
            return;
        }

        // RestoreBackupAsync handles its own restore errors, so this catch mostly covers a file
        // that ReadInfo cannot read. Cancellation is still passed on to the caller.
        try
        {
            await RestoreBackupAsync(BackupService.ReadInfo(file));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Backup file could not be read");
            ShowErrors([Strings.Backup_InvalidFile]);
        }
    }

    /// <summary>
    /// The Restore command is enabled only while a list entry is selected; each change to Selected
    /// re-evaluates it.
    /// </summary>
    private bool CanRestore() => Selected is not null;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private Task RestoreAsync() => RestoreBackupAsync(Selected!.Info);

    private async Task RestoreBackupAsync(BackupInfo info)
    {
        // A temporary list item is built only to reuse its CreatedText formatting, so the location
        // label is left empty.
        var at = new BackupListItem(info, "");
        var message = string.Format(
            Strings.Backup_RestoreQuestion, at.CreatedText, info.Manifest.CustomerCount, info.Manifest.CatalogItemCount);
        if (!await _dialogs.ConfirmAsync(Strings.Backup_RestoreTitle, message, Strings.Backup_RestoreConfirm))
        {
            return;
        }

        // Zuerst ohne Passwort; ist die Sicherung verschlüsselt, fragt die Oberfläche nach — und fragt
        // nach einem falschen Versuch gleich noch einmal.
        string? password = null;
        // The first attempt uses no password. A password error prompts and loops again, a
        // cancelled prompt ends the restore, and any other error is logged and shown once.
        while (true)
        {
            ClearMessages();
            IsBusy = true;
            try
            {
                await _backups.RestoreAsync(info.FilePath, password, new Progress<int>(p => Progress = p));
                break;
            }
            catch (BackupPasswordException ex)
            {
                // The busy state is cleared before the modal prompt so the screen is not shown as
                // busy while it waits for input.
                IsBusy = false;
                // PasswordMissing decides between asking for a password and reporting that the
                // last one was wrong.
                password = PasswordPromptWindow.Ask(
                    ex.PasswordMissing ? Strings.Backup_PasswordNeeded : Strings.Backup_PasswordWrong);
                if (password is null)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Restore failed");
                ShowErrors([Strings.Backup_RestoreFailed]);
                return;
            }
            finally
            {
                // This runs after every attempt, so each retry starts again with a cleared busy
                // state and zero progress.
                IsBusy = false;
                Progress = 0;
            }
        }

        await _dialogs.ShowInfoAsync(Strings.Backup_RestoreTitle, Strings.Backup_RestoreDone);
        // The restart happens only after a successful restore and after the user has dismissed the
        // info dialog.
        RestartApplication();
    }

    /// <summary>
    /// Die offenen Repositories sähen nach dem Austausch der Datenbank alt aus — ein frischer Start ist
    /// der einzig sichere Weg.
    /// </summary>
    private static void RestartApplication()
    {
        // The new instance is started from the current executable path before the running WPF
        // application shuts down.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        System.Windows.Application.Current.Shutdown();
    }
}
