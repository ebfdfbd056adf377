/*
 * Tests the database upgrade, the settings store and the audit log against real SQLite files in a
 * DataFolder. The upgrade is run from three starting points: no migrations applied, a database
 * migrated only up to Stammdaten that holds one customer row, and that same database with a
 * migration step that throws. The settings and audit tests start from a fully upgraded folder made
 * by DataFolder.CreateAsync.
 */
using App.Core.Settings;
using App.Data;
using App.Data.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace App.Tests.Data;

public class DatabaseTests
{
    [Fact]
    public async Task Upgrade_creates_a_new_database_with_seed_data_and_no_pending_model_changes()
    {
        // Built directly rather than with CreateAsync, so no migration has run yet and the upgrade
        // must report Created.
        using var folder = new DataFolder();
        var result = await folder.Get<DatabaseUpgrade>().RunAsync();

        Assert.Equal(DatabaseUpgradeOutcome.Created, result.Outcome);
        // Creating a database from nothing is expected to produce no backup file.
        Assert.Null(result.BackupFile);
        await using var db = await folder.Db.CreateDbContextAsync();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        // HasPendingModelChanges compares the entity model with the last migration snapshot; true
        // would mean the model changed without a matching migration.
        Assert.False(db.Database.HasPendingModelChanges());
        // The seed counts are fixed, so a migration that seeds another unit, category or range
        // must update these numbers.
        Assert.Equal(13, await db.Units.CountAsync());
        Assert.Equal(15, await db.ExpenseCategories.CountAsync());
        Assert.Equal(6, await db.NumberRanges.CountAsync());

        // A second start finds nothing to do.
        var again = await folder.Get<DatabaseUpgrade>().RunAsync();
        Assert.Equal(DatabaseUpgradeOutcome.UpToDate, again.Outcome);
    }

    [Fact]
    public async Task Upgrade_of_a_database_at_the_first_migration_backs_up_and_keeps_the_data()
    {
        using var folder = await AtFirstMigrationAsync();

        var result = await folder.Get<DatabaseUpgrade>().RunAsync();

        // With only the first migration applied, the later ones are pending, so the outcome is
        // Upgraded, at least one migration is listed and a backup file exists.
        Assert.Equal(DatabaseUpgradeOutcome.Upgraded, result.Outcome);
        Assert.NotEmpty(result.AppliedMigrations);
        Assert.True(File.Exists(result.BackupFile));
        await using var db = await folder.Db.CreateDbContextAsync();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.Equal(1, await db.Customers.CountAsync());
        // The upgrade records itself in the audit log under the action DatabaseUpdated.
        Assert.Contains(await db.AuditLog.ToListAsync(), e => e.Action == "DatabaseUpdated");
    }

    [Fact]
    public async Task Failed_upgrade_rolls_back_to_the_backup()
    {
        using var folder = await AtFirstMigrationAsync();
        // Built by hand so MigrateOverride can be set, using the same paths, context factory and
        // backup service the container holds.
        var upgrade = new DatabaseUpgrade(folder.Paths, folder.Db, folder.Get<App.Data.Backup.BackupService>())
        {
            MigrateOverride = async ct =>
            {
                // The override really migrates before throwing, so the rollback has to undo
                // applied schema changes, not just a step that never began.
                await Database.MigrateAsync(folder.Db, ct);
                throw new InvalidOperationException("broken migration");
            },
        };

        var failure = await Assert.ThrowsAsync<DatabaseUpgradeException>(() => upgrade.RunAsync());

        Assert.True(failure.RolledBack);
        await using var db = await folder.Db.CreateDbContextAsync();
        // One applied migration means the database is back at Stammdaten, and the customer
        // inserted beforehand survived the rollback.
        Assert.Single(await db.Database.GetAppliedMigrationsAsync());
        Assert.Equal(1, await db.Customers.CountAsync());
    }

    [Fact]
    public async Task Settings_round_trip_and_a_missing_key_gives_the_default()
    {
        using var folder = await DataFolder.CreateAsync();
        var settings = folder.Get<ISettingsStore>();

        await settings.SetAsync("ui.theme", ThemePreference.Dark);
        // The second write replaces the first under the same key, so reading back gives System and
        // the Light default is not used.
        await settings.SetAsync("ui.theme", ThemePreference.System);

        Assert.Equal(ThemePreference.System, await settings.GetAsync("ui.theme", ThemePreference.Light));
        // A key that was never written returns the supplied default; the value type is taken from
        // that default, here int.
        Assert.Equal(42, await settings.GetAsync("missing", 42));
    }

    [Fact]
    public async Task Audit_log_is_append_only_and_chained()
    {
        using var folder = await DataFolder.CreateAsync();
        await using (var db = await folder.Db.CreateDbContextAsync())
        {
            // Both entries are appended in one context and saved together by the single
            // SaveChangesAsync below.
            await AuditLog.AppendAsync(db, "First", "Test", null, "eins");
            await AuditLog.AppendAsync(db, "Second", "Test", null, "zwei");
            await db.SaveChangesAsync();
        }
        // A null result means the chain of entries verified.
        Assert.Null(await AuditLog.VerifyAsync(folder.Db));

        await using var raw = await folder.Db.CreateDbContextAsync();
        // The database itself refuses UPDATE and DELETE on AuditLog with a SqliteException, so
        // append-only holds even for raw SQL that bypasses the services.
        await Assert.ThrowsAsync<SqliteException>(() => raw.Database.ExecuteSqlRawAsync("UPDATE AuditLog SET Summary = 'x'"));
        await Assert.ThrowsAsync<SqliteException>(() => raw.Database.ExecuteSqlRawAsync("DELETE FROM AuditLog"));
        // Both refused statements left the two rows in place.
        Assert.Equal(2, await raw.AuditLog.CountAsync());
    }

    /// <summary>A data folder whose database stands at Stammdaten and holds one customer.</summary>
    private static async Task<DataFolder> AtFirstMigrationAsync()
    {
        var folder = new DataFolder();
        await using var db = await folder.Db.CreateDbContextAsync();
        // Passing a target name makes the migrator apply migrations only up to and including that
        // one.
        await db.GetService<IMigrator>().MigrateAsync("Stammdaten");
        // Raw SQL is used because the entity model describes the current schema, not the table as
        // it stands at this migration; {0} and {1} become SQL parameters, and the same timestamp
        // fills CreatedAt and UpdatedAt.
        await db.Database.ExecuteSqlRawAsync(
            "INSERT INTO Customers (Id, Number, Type, CompanyName, PreferredInvoiceFormat, BillingAddress_Street, "
            + "BillingAddress_PostalCode, BillingAddress_City, BillingAddress_CountryCode, IsConstructionContractor, "
            + "IsLocked, CreatedAt, UpdatedAt) VALUES ({0}, '10000', 1, 'Alt GmbH', 0, '', '', '', 'DE', 0, 0, {1}, {1})",
            Guid.NewGuid(), DateTime.UtcNow);
        return folder;
    }
}
