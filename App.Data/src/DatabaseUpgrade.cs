using App.Core;
using App.Core.Audit;
using App.Core.Domain;
using App.Data.Backup;
using App.Data.Services;
using Microsoft.EntityFrameworkCore;

namespace App.Data;

/// <summary>
/// Ergebnis der Datenbank-Aktualisierung. Drei Fälle werden nach außen
/// unterschiedlich dargestellt: Neustart (Frischinstallation oder neue Ablage),
/// aktualisiert, unverändert.
/// </summary>
public sealed record DatabaseUpgradeResult(
    DatabaseUpgradeOutcome Outcome,
    IReadOnlyList<string> AppliedMigrations,
    string? BackupFile);

/// <summary>
/// Fällt eine Migration um, hat die App die Datenbank bereits in einem unklaren
/// Zustand verändert. Die Sicherung ist dann die einzige zuverlässige Quelle der
/// Wahrheit; ihre Wiederherstellung wurde deshalb versucht.
/// </summary>
public sealed class DatabaseUpgradeException(bool rolledBack, string? backupFile, Exception inner)
    : Exception("Database update failed", inner)
{
    /// <summary>Wurde die vorherige Datenbank wirklich zurückgespielt?</summary>
    public bool RolledBack { get; } = rolledBack;

    public string? BackupFile { get; } = backupFile;
}

/// <summary>
/// Entscheidet beim Start, ob die Datenbank frisch angelegt, auf den neuen
/// Stand gehoben oder unverändert übernommen wird. Vor jeder Änderung an einer
/// bestehenden Datenbank entsteht eine Sicherung.
/// </summary>
public sealed class DatabaseUpgrade(
    DataPaths paths,
    IDbContextFactory<AppDbContext> contextFactory,
    BackupService backups)
{
    /// <remarks>Test-Naht: ersetzt das Einspielen der Migrationen.</remarks>
    internal Func<CancellationToken, Task>? MigrateOverride { get; init; }

    public async Task<DatabaseUpgradeResult> RunAsync(CancellationToken cancellationToken = default)
    {
        List<string> pending;
        bool hasData;
        await using (var db = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            // Both the file and at least one applied migration are required. A file that exists
            // but has no migration history counts as a fresh install, is not backed up, and its
            // outcome is reported as Created.
            hasData = File.Exists(paths.DatabaseFile)
                      && (await db.Database.GetAppliedMigrationsAsync(cancellationToken)).Any();
            // The pending list is captured before migrating, because afterwards it would be empty.
            // It is what the result and the audit entry report.
            pending = [.. await db.Database.GetPendingMigrationsAsync(cancellationToken)];
        }

        // Frischinstallation: nichts zu sichern.
        if (!hasData)
        {
            await Database.MigrateAsync(contextFactory, cancellationToken);
            return new DatabaseUpgradeResult(DatabaseUpgradeOutcome.Created, pending, null);
        }

        if (pending.Count == 0)
        {
            await Database.MigrateAsync(contextFactory, cancellationToken);
            return new DatabaseUpgradeResult(DatabaseUpgradeOutcome.UpToDate, Array.Empty<string>(), null);
        }

        // Erst sichern, dann ändern.
        var backup = await backups.CreateAsync(BackupKind.BeforeUpdate,
            cancellationToken: cancellationToken);
        var backupFile = backup.Backup.FilePath;

        try
        {
            await (MigrateOverride?.Invoke(cancellationToken)
                   ?? Database.MigrateAsync(contextFactory, cancellationToken));
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // Ein Abbruch löst keine Rückabwicklung aus; die Rückabwicklung
            // selbst läuft ohne Abbruchmöglichkeit.
            try
            {
                // CancellationToken.None keeps a cancel request from interrupting a half-finished
                // restore.
                await backups.RollBackFailedUpdateAsync(backupFile, CancellationToken.None);
            }
            catch (Exception rollback)
            {
                // RolledBack is false here. The database may be in the failed migration state, and
                // both the migration error and the rollback error are kept.
                throw new DatabaseUpgradeException(false, backupFile,
                    new AggregateException(failure, rollback));
            }

            throw new DatabaseUpgradeException(true, backupFile, failure);
        }

        // Nach der Änderung, damit der Eintrag schon im neuen Schema landet.
        await using (var db = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            // This needs the new schema, so it must stay after the migration. If it throws, the
            // migration is not rolled back.
            await AuditLog.AppendAsync(db, AuditActions.DatabaseUpdated, "Database", null,
                $"Datenbank auf Version {AppInfo.Version} umgestellt ({pending.Count} Änderung(en)),"
                + " vorher gesichert", cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }

        return new DatabaseUpgradeResult(DatabaseUpgradeOutcome.Upgraded, pending, backupFile);
    }
}
