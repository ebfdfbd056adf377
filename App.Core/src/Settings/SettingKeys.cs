/*
 * Holds the keys under which settings are saved, each with a dotted area prefix such as "backup."
 * or "updates.". Stored values are found only by the exact key, so changing a value here would
 * leave settings saved earlier under the old key.
 */
namespace App.Core.Settings;

/// <summary>
/// Schlüssel der gespeicherten Einstellungen.
/// </summary>
public static class SettingKeys
{
    public const string SetupCompleted = "setup.completed";
    public const string Theme = "ui.theme";
    public const string DashboardLayout = "ui.dashboard";
    public const string DocumentLayout = "documents.layout";
    public const string BackupLastAt = "backup.lastAt";
    public const string BackupLastExternalAt = "backup.lastExternalAt";
    public const string BackupSecondaryFolder = "backup.secondaryFolder";
    public const string BackupProtectedPassword = "backup.protectedPassword";
    public const string Mail = "mail.settings";
    public const string Dunning = "dunning.settings";
    public const string Datev = "datev.settings";
    public const string ExpenseInboxFolder = "expenses.inboxFolder";

    /// <summary>
    /// These update-related keys all share the "updates." prefix.
    /// </summary>
    public const string UpdatesAutomatic = "updates.automatic";
    public const string UpdatesChannel = "updates.channel";
    public const string UpdatesPostponedVersion = "updates.postponedVersion";
}
