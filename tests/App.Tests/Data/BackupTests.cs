/*
 * Integration tests on a temporary data folder whose services come from DataFolder.Get: creating,
 * listing and restoring backups, password protection, and a copy to a second folder. The retention
 * tests work on file names from BackupRetention alone.
 */
using App.Core.Domain;
using App.Core.Settings;
using App.Data.Backup;
using App.Data.Services;

namespace App.Tests.Data;

public class BackupTests
{
    [Fact]
    public async Task Backup_restores_data_and_files()
    {
        using var folder = await DataFolder.CreateAsync();
        var customers = folder.Get<CustomerService>();
        var backups = folder.Get<BackupService>();
        var kept = await customers.CreateAsync(Company("Berg GmbH"));
        File.WriteAllText(Path.Combine(folder.Paths.CompanyFolder, "logo.png"), "logo");
        // With no backup yet an automatic backup is due, and after the manual one it is not. The
        // manifest counts customers at creation time, so it shows 1.
        Assert.True(await backups.IsAutomaticBackupDueAsync());

        var result = await backups.CreateAsync(BackupKind.Manual);
        await customers.CreateAsync(Company("Später AG"));
        File.Delete(Path.Combine(folder.Paths.CompanyFolder, "logo.png"));

        Assert.False(await backups.IsAutomaticBackupDueAsync());
        Assert.Equal(1, result.Backup.Manifest.CustomerCount);
        Assert.Single(await backups.ListAsync());
        // Restore replaces both data and files: the later customer is gone and the deleted logo is
        // back. No password is passed because this backup is not encrypted.
        await backups.RestoreAsync(result.Backup.FilePath, null);

        Assert.Equal([kept.Id], (await customers.ListAsync()).Select(c => c.Id));
        Assert.True(File.Exists(Path.Combine(folder.Paths.CompanyFolder, "logo.png")));
        // The restore made a safety backup of the replaced state first.
        Assert.Contains(await backups.ListAsync(), b => b.Manifest.Kind == BackupKind.BeforeRestore);
    }

    [Fact]
    public async Task Password_backup_needs_the_right_password_and_goes_to_the_second_folder()
    {
        using var folder = await DataFolder.CreateAsync();
        var backups = folder.Get<BackupService>();
        var second = Path.Combine(folder.Paths.Root, "extern");
        // Setting the second folder makes the external backup overdue until a backup is copied
        // there.
        await folder.Get<ISettingsStore>().SetAsync("backup.secondaryFolder", second);
        Assert.True(await backups.IsExternalBackupOverdueAsync());
        await backups.SetPasswordAsync("geheim123");

        var result = await backups.CreateAsync(BackupKind.Manual);

        Assert.True(result.Backup.Manifest.Encrypted);
        Assert.True(File.Exists(result.SecondaryCopyPath));
        Assert.False(await backups.IsExternalBackupOverdueAsync());
        // Once the stored password is gone, a restore asks for it and refuses a wrong one.
        await backups.SetPasswordAsync(null);
        // Restoring without a password flags PasswordMissing, while a wrong password throws with
        // it cleared.
        Assert.True((await Assert.ThrowsAsync<BackupPasswordException>(
            () => backups.RestoreAsync(result.Backup.FilePath, null))).PasswordMissing);
        Assert.False((await Assert.ThrowsAsync<BackupPasswordException>(
            () => backups.RestoreAsync(result.Backup.FilePath, "falsch!!"))).PasswordMissing);
        await backups.RestoreAsync(result.Backup.FilePath, "geheim123");
    }

    [Fact]
    public void Retention_keeps_the_newest_ten_and_one_a_month()
    {
        var start = new DateTime(2026, 1, 1, 12, 0, 0);
        // Backups every three days run from 1 January to 28 April, and the newest ten start on 1
        // April.
        var files = Enumerable.Range(0, 40).Select(i => BackupRetention.FileNameFor(start.AddDays(i * 3))).ToList();

        var deleted = BackupRetention.FilesToDelete(files);

        var kept = files.Except(deleted).ToList();
        Assert.Equal(10 + 3, kept.Count); // newest ten lie in April, plus the newest of January to March
        // start + 30 days (31 January) is the newest January backup.
        Assert.Contains(BackupRetention.FileNameFor(start.AddDays(30)), kept);
    }

    [Fact]
    public void Retention_keeps_the_archive_just_written()
    {
        // Twelve backups in one second: the eleventh pruned the first name, which the twelfth takes again.
        var at = new DateTime(2026, 3, 1, 12, 0, 0);
        var files = Enumerable.Range(1, 10).Select(i => BackupRetention.FileNameFor(at.AddSeconds(i))).ToList();
        var newest = BackupRetention.FileNameFor(at);
        // The second argument names the archive just written, which is kept even though its name
        // sorts oldest among eleven.
        Assert.Empty(BackupRetention.FilesToDelete([.. files, newest], newest));
    }

    private static Customer Company(string name) => new() { Type = CustomerType.Business, CompanyName = name };
}
