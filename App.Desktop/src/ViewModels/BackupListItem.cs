/*
 * Turns a backup's metadata into display strings for one list row, with ToString joining the date,
 * kind and content texts.
 */
using App.Data.Backup;

namespace App.Desktop.ViewModels;

public sealed record BackupListItem(BackupInfo Info, string Location)
{
    public string CreatedText => Info.Manifest.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
    /// <summary>
    /// Any kind not listed, including Manual, falls back to the manual label.
    /// </summary>
    public string KindText => Info.Manifest.Kind switch
    {
        BackupKind.Automatic => Resources.Strings.Backup_Kind_Automatic,
        BackupKind.BeforeRestore => Resources.Strings.Backup_Kind_BeforeRestore,
        BackupKind.BeforeUpdate => Resources.Strings.Backup_Kind_BeforeUpdate,
        _ => Resources.Strings.Backup_Kind_Manual,
    };
    public string ContentText => string.Format(Resources.Strings.Backup_Content, Info.Manifest.CustomerCount, Info.Manifest.CatalogItemCount);
    /// <summary>
    /// Below 1 MiB, integer division gives whole KB with a floor of 1, so 500 bytes shows "1 KB".
    /// Larger sizes show MB to one decimal, so 1572864 bytes shows 1.5 MB.
    /// </summary>
    public string SizeText => Info.SizeBytes < 1024L * 1024L
        ? $"{Math.Max(1, Info.SizeBytes / 1024)} KB"
        : $"{(Info.SizeBytes / 1024.0 / 1024.0):0.0} MB";
    public string LockText => Info.Manifest.Encrypted ? "🔒" : "";

    public override string ToString() => $"{CreatedText}, {KindText}, {ContentText}";
}
