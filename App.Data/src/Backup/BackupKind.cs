/*
 * Declares four backup kinds, two of them named for a restore or an update.
 */
namespace App.Data.Backup;

public enum BackupKind
{
    Manual,
    Automatic,
    BeforeRestore,
    BeforeUpdate
}
