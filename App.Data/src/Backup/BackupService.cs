/*
 * Creates, lists, checks and restores full backups as ZIP archives holding a plain-JSON manifest,
 * a copy of the SQLite database and the files of the archive, company and photo folders,
 * optionally AES-256 encrypted. Creation copies the database online into a work folder, hashes
 * every file into the manifest, writes the archive under a temporary name and renames it, then
 * copies it to an optional secondary folder and prunes old archives. Restore reads the manifest,
 * extracts everything into a staging folder and verifies checksums and database integrity. Only
 * after that does it move the live data aside, move the staging copy in, and migrate and audit. A
 * static semaphore lets only one create or restore run at a time, and the Core methods assume the
 * caller already holds it.
 */
using App.Core;
using App.Core.Audit;
using App.Core.Domain;
using App.Core.Security;
using App.Core.Settings;
using App.Data.Services;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Data.Backup;

/// <summary>Vollsicherung, Prüfung und Wiederherstellung (AES-256).</summary>
public sealed class BackupService(
    DataPaths paths,
    IDbContextFactory<AppDbContext> contextFactory,
    ISettingsStore settings,
    ISecretProtector secrets)
{
    /// <summary>
    /// Automatic backup is due once more than 24 hours have passed since the last one; with no
    /// recorded time it is due at once.
    /// </summary>
    public static readonly TimeSpan AutomaticInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// A warning applies once the last successful copy to the secondary folder is more than 7 days
    /// old, or when none was ever made.
    /// </summary>
    public static readonly TimeSpan ExternalWarningAfter = TimeSpan.FromDays(7);

    /// <summary>
    /// Indented output only affects the manifest, which stays readable in the archive because it is
    /// never encrypted.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Static, so it is shared by every instance in the process: at most one backup or restore runs
    /// at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Archive entry names; the same names are used as keys in the manifest checksum table and as
    /// file names in the staging folder.
    /// </summary>
    private const string ManifestEntry = "manifest.json";
    private const string DatabaseEntry = "daten.db";

    public async Task<BackupResult> CreateAsync(BackupKind kind,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // Waiting happens before the try, so a cancelled wait throws without reaching Release and
        // the count stays correct.
        await Gate.WaitAsync(cancellationToken);
        try { return await CreateCoreAsync(kind, progress, cancellationToken); }
        finally { Gate.Release(); }
    }

    public async Task<bool> IsAutomaticBackupDueAsync(CancellationToken cancellationToken = default)
    {
        var last = await settings.GetAsync<DateTime?>(SettingKeys.BackupLastAt, null, cancellationToken);
        // Example: a last backup 25 hours ago gives 25h > 24h, so it is due; one 23 hours ago is
        // not.
        return last is null || DateTime.UtcNow - last.Value > AutomaticInterval;
    }

    public async Task<bool> IsExternalBackupOverdueAsync(CancellationToken cancellationToken = default)
    {
        var last = await settings.GetAsync<DateTime?>(SettingKeys.BackupLastExternalAt, null, cancellationToken);
        return last is null || DateTime.UtcNow - last.Value > ExternalWarningAfter;
    }

    public async Task SetPasswordAsync(string? password, CancellationToken cancellationToken = default)
    {
        // Null or empty clears the setting, which turns encryption off for later backups;
        // otherwise only the protected form is stored.
        await settings.SetAsync(SettingKeys.BackupProtectedPassword,
            string.IsNullOrEmpty(password) ? null : secrets.Protect(password),
            cancellationToken);
    }

    public async Task<bool> HasPasswordAsync(CancellationToken cancellationToken = default)
        => await settings.GetAsync<string?>(SettingKeys.BackupProtectedPassword, null, cancellationToken) is not null;

    /// <summary>Alle Sicherungen aus Standard- und Zusatzordner, neueste zuerst.</summary>
    public async Task<IReadOnlyList<BackupInfo>> ListAsync(CancellationToken cancellationToken = default)
    {
        // The primary folder is always searched; the secondary one only when a setting exists, and
        // missing folders are skipped.
        var folders = new List<string> { paths.BackupFolder };
        var secondary = await settings.GetAsync<string?>(SettingKeys.BackupSecondaryFolder, null, cancellationToken);
        if (secondary is not null) folders.Add(secondary);

        var result = new List<BackupInfo>();
        foreach (var folder in folders.Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(folder, "Sicherung_*.zip"))
            {
                // Unreadable or foreign archives are left out silently instead of failing the
                // whole list.
                try { result.Add(ReadInfo(file)); }
                catch (Exception ex) when (ex is BackupInvalidException or IOException
                    or ZipException or JsonException) { }
            }

        // Gleicher Zeitstempel in Standard- und Zusatzordner: nur einmal anzeigen
        return result.GroupBy(b => b.FileName, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderByDescending(b => b.Manifest.CreatedAtUtc).ToList();
    }

    public static BackupInfo ReadInfo(string backupFile)
    {
        using var zip = new ZipFile(backupFile);
        // The manifest is written without a password, so it can be read here even from encrypted
        // archives.
        var entry = zip.GetEntry(ManifestEntry) ?? throw new BackupInvalidException("manifest missing");
        using var stream = zip.GetInputStream(entry);
        var manifest = JsonSerializer.Deserialize<BackupManifest>(stream)
                       ?? throw new BackupInvalidException("manifest empty");
        // The reported size is the archive's length on disk, not the total of its contents.
        return new BackupInfo(backupFile, manifest, new FileInfo(backupFile).Length);
    }

    public async Task RestoreAsync(string backupFile, string? password,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        // Calls the Core method directly because the gate is already held; a nested public call
        // would wait on itself forever.
        try { await RestoreCoreAsync(backupFile, password, progress, migrate: true, cancellationToken); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Wiederherstellung ohne Gegensicherung und Migration nach fehlgeschlagenem Update.
    /// </summary>
    internal async Task RollBackFailedUpdateAsync(string backupFile, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try { await RestoreCoreAsync(backupFile, null, null, migrate: false, cancellationToken); }
        finally { Gate.Release(); }
    }

    private async Task<BackupResult> CreateCoreAsync(BackupKind kind,
        IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // The work folder lies under the data root and has a random name, so concurrent leftovers
        // never collide; it is removed in finally.
        Directory.CreateDirectory(paths.BackupFolder);
        var work = Path.Combine(paths.Root, ".backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // Konsistente Kopie der Datenbank per Online-Backup (unterstützt geöffnete Datenbank)
            var dbCopy = Path.Combine(work, DatabaseEntry);
            // The online backup copies a database that may be open, so the data does not have to
            // be closed first.
            await Task.Run(() => OnlineBackup(paths.DatabaseFile, dbCopy), cancellationToken);
            progress?.Report(20);

            var files = new List<(string Entry, string File)> { (DatabaseEntry, dbCopy) };
            files.AddRange(FolderEntries(paths.ArchiveFolder, "Archiv"));
            files.AddRange(FolderEntries(paths.CompanyFolder, "Firma"));
            files.AddRange(FolderEntries(paths.PhotosFolder, "Fotos"));

            // Encryption follows only the stored password; with none stored the archive is written
            // in plain form.
            var password = await GetStoredPasswordAsync(cancellationToken);
            var manifest = await BuildManifestAsync(kind, password is not null, files, cancellationToken);
            progress?.Report(40);

            // Fertigstellung als ganzes Archiv: erst nach erfolgreichem Abschluss sichtbar und zählbar
            var target = UniqueBackupPath(paths.BackupFolder, DateTime.Now);
            // File.Move below has no overwrite, which is fine because UniqueBackupPath picked a
            // name that did not exist yet.
            var temp = target + ".tmp";
            await Task.Run(() => WriteZip(temp, manifest, files, password, cancellationToken), cancellationToken);
            File.Move(temp, target);
            progress?.Report(80);

            // The last-backup time is recorded from the manifest before the secondary copy, so a
            // failing external folder does not make the automatic backup due again.
            await settings.SetAsync(SettingKeys.BackupLastAt, manifest.CreatedAtUtc, cancellationToken);

            var (externalFile, externalError) = await CopyToSecondaryAsync(target, cancellationToken);
            // Retention runs after the new archive exists and always keeps it, even when its name
            // sorts older than ten others.
            ApplyRetention(paths.BackupFolder, target);
            progress?.Report(100);
            // Re-reading the finished archive makes the returned info reflect the file actually on
            // disk.
            return new BackupResult(ReadInfo(target), externalFile, externalError);
        }
        finally
        {
            TryDeleteDirectory(work);
        }
    }

    private async Task RestoreCoreAsync(string backupFile, string? password,
        IProgress<int>? progress, bool migrate, CancellationToken cancellationToken)
    {
        // Prüfung vor jeder Änderung: Lesbarkeit, Kennwort, Checksummen, Datenbankprüfung
        var info = ReadInfo(backupFile);
        // Only format version 1 is understood; higher values come from newer program versions.
        if (info.Manifest.FormatVersion > 1)
            throw new BackupInvalidException("backup made by a newer program version");
        if (info.Manifest.Encrypted)
        {
            // An explicit password wins; otherwise the stored one is tried, and with neither the
            // exception reports that a password is required.
            password ??= await GetStoredPasswordAsync(cancellationToken);
            if (password is null) throw new BackupPasswordException(true);
        }

        var staging = Path.Combine(paths.Root, ".restore-" + Guid.NewGuid().ToString("N"));
        var old = Path.Combine(paths.Root, ".restore-old-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Extraction and all checks run before any live file is touched, so a bad archive
            // leaves the current data unchanged.
            await Task.Run(() => ExtractAndVerify(backupFile, info.Manifest, password, staging),
                cancellationToken);
            progress?.Report(30);

            // Gegensicherung des aktuellen Datenbestands vor dem Austausch
            if (migrate && File.Exists(paths.DatabaseFile))
                await CreateCoreAsync(BackupKind.BeforeRestore, null, cancellationToken);
            progress?.Report(60);

            // Windows sperrt geöffnete Dateien und ermöglicht weder Verschieben
            // noch Herausschreiben: Verbindungen über die SQLite-Ladestelle schließen
            SqliteConnection.ClearAllPools();
            // After the swap the previous data sits in the old folder, which finally deletes once
            // the restore has run.
            SwapIn(staging, old);
            progress?.Report(80);
            // Rollback after a failed update stops here without migration or audit entry, leaving
            // the restored schema as it was.
            if (!migrate) return;

            // Migration lifts an older backup's schema to the current program before the audit
            // entry is written.
            await Database.MigrateAsync(contextFactory, cancellationToken);
            await using (var db = await contextFactory.CreateDbContextAsync(cancellationToken))
            {
                await AuditLog.AppendAsync(db, AuditActions.BackupRestored, "Backup", null,
                    $"Datensicherung vom {info.Manifest.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} wiederhergestellt",
                    cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
            }
            progress?.Report(100);
        }
        finally
        {
            TryDeleteDirectory(staging);
            // On success staging is empty and old holds the replaced data; on failure before the
            // swap staging still holds the extracted copy.
            TryDeleteDirectory(old);
        }
    }

    private static void OnlineBackup(string sourceFile, string targetFile)
    {
        using var source = new SqliteConnection(Database.ConnectionString(sourceFile));
        using var target = new SqliteConnection(Database.ConnectionString(targetFile));
        source.Open();
        target.Open();
        // The copy is written page by page into the target connection while the source stays
        // usable.
        source.BackupDatabase(target);
        using var cmd = target.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=DELETE;"; // Einzeldatei ohne Begleitdateien
        cmd.ExecuteNonQuery();
    }

    private async Task<BackupManifest> BuildManifestAsync(BackupKind kind, bool encrypted,
        List<(string Entry, string File)> files, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var hashes = new Dictionary<string, string>();
        foreach (var (entry, file) in files)
            hashes[entry] = await HashFileAsync(file, cancellationToken);

        var manifest = new BackupManifest
        {
            CreatedAtUtc = DateTime.UtcNow,
            AppVersion = AppInfo.Version,
            Kind = kind,
            Encrypted = encrypted
        };
        var applied = await db.Database.GetAppliedMigrationsAsync(cancellationToken);
        // The last applied migration serves as schema version; with no migrations it is null.
        manifest.SchemaVersion = applied.LastOrDefault();
        manifest.CustomerCount = await db.Customers.CountAsync(cancellationToken);
        manifest.CatalogItemCount = await db.CatalogItems.CountAsync(cancellationToken);
        // Example: the database plus three photos gives four files and a file count of 3.
        manifest.FileCount = files.Count - 1; // ohne die Datenbankdatei
        manifest.Sha256 = hashes;
        return manifest;
    }

    private static void WriteZip(string zipPath, BackupManifest manifest,
        List<(string Entry, string File)> files, string? password, CancellationToken cancellationToken)
    {
        using var output = new ZipOutputStream(File.Create(zipPath));
        output.SetLevel(6);
        // The manifest is written before the password is set, so it is the one entry stored
        // unencrypted.
        output.Password = null;
        output.PutNextEntry(new ZipEntry(ManifestEntry) { DateTime = DateTime.Now });
        JsonSerializer.Serialize(output, manifest, JsonOptions);
        output.CloseEntry();

        output.Password = password;
        foreach (var (entry, file) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var zipEntry = new ZipEntry(entry) { DateTime = File.GetLastWriteTime(file) };
            // Each entry gets a 256-bit AES key only when a password exists; otherwise entries are
            // stored unencrypted.
            if (password is not null) zipEntry.AESKeySize = 256;
            output.PutNextEntry(zipEntry);
            using var source = File.OpenRead(file);
            source.CopyTo(output);
            output.CloseEntry();
        }
        // Finish writes the central directory; without it the archive could not be opened.
        output.Finish();
    }

    private static void ExtractAndVerify(string backupFile, BackupManifest manifest,
        string? password, string staging)
    {
        Directory.CreateDirectory(staging);
        using (var zip = new ZipFile(backupFile) { Password = password })
        {
            // The database entry is checked first because an archive without it cannot be
            // restored, even with valid checksums.
            if (zip.GetEntry(DatabaseEntry) is null)
                throw new BackupInvalidException("database missing");

            // The trailing separator matters: without it a sibling folder such as staging plus
            // "-x" would still pass the prefix test.
            var stagingPrefix = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
            foreach (ZipEntry entry in zip)
            {
                if (!entry.IsFile || entry.Name == ManifestEntry) continue;
                var target = Path.GetFullPath(Path.Combine(staging, entry.Name));
                // Entry names that resolve outside staging, for example through "../", are
                // rejected before anything is written there.
                if (!target.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new BackupInvalidException("invalid path in backup");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                try
                {
                    using var source = zip.GetInputStream(entry);
                    using var destination = File.Create(target);
                    source.CopyTo(destination);
                }
                catch (ZipException) when (entry.IsCrypted)
                {
                    throw new BackupPasswordException(false);
                }
                // Every extracted entry must be listed in the manifest with the same lowercase hex
                // SHA-256; unlisted entries fail as well.
                if (!manifest.Sha256.TryGetValue(entry.Name, out var expected)
                    || HashFile(target) != expected)
                    throw new BackupInvalidException($"checksum mismatch: {entry.Name}");
            }
        }
        // The reverse check: every file named in the manifest must have been extracted, so entries
        // removed from the archive are caught.
        if (manifest.Sha256.Keys.Any(name => !File.Exists(Path.Combine(staging, name))))
            throw new BackupInvalidException("files missing");

        // Datenbankprüfung der entpackten Kopie vor dem Austausch
        using var connection = new SqliteConnection(
            Database.ConnectionString(Path.Combine(staging, DatabaseEntry)));
        connection.Open();
        using var check = connection.CreateCommand();
        check.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns the single row "ok" for a sound database and otherwise a
        // description of the first problem.
        if (check.ExecuteScalar() as string != "ok")
            throw new BackupInvalidException("database damaged");
    }

    /// <summary>Tauscht Datenbank und Dateiordner gegen die geprüfte Kopie aus.</summary>
    private void SwapIn(string staging, string old)
    {
        // The -wal and -shm side files are moved with the database, so no stale journal is left
        // next to the restored file.
        Directory.CreateDirectory(old);
        var moves = new List<(string From, string OldLocation)>();
        try
        {
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                MoveIfExists(paths.DatabaseFile + suffix,
                    Path.Combine(old, DatabaseEntry + suffix), moves);
            MoveIfExists(paths.ArchiveFolder, Path.Combine(old, "Archiv"), moves);
            MoveIfExists(paths.CompanyFolder, Path.Combine(old, "Firma"), moves);
            MoveIfExists(paths.PhotosFolder, Path.Combine(old, "Fotos"), moves);

            // Live data is moved aside first and the staged copy is moved in afterwards; each
            // successful move is recorded for rollback.
            MoveIfExists(Path.Combine(staging, DatabaseEntry), paths.DatabaseFile, moves);
            MoveIfExists(Path.Combine(staging, "Archiv"), paths.ArchiveFolder, moves);
            MoveIfExists(Path.Combine(staging, "Firma"), paths.CompanyFolder, moves);
            MoveIfExists(Path.Combine(staging, "Fotos"), paths.PhotosFolder, moves);
            // Recreates any data folders that the backup did not contain.
            paths.EnsureCreated();
        }
        catch
        {
            // Vorheriger Zustand zurück
            for (var i = moves.Count - 1; i >= 0; i--)
            {
                var (from, oldLocation) = moves[i];
                if (File.Exists(oldLocation)) File.Move(oldLocation, from, overwrite: true);
                else if (Directory.Exists(oldLocation))
                {
                    // A directory possibly recreated at the live path is removed first because
                    // Directory.Move needs a free target.
                    TryDeleteDirectory(from);
                    Directory.Move(oldLocation, from);
                }
            }
            throw;
        }
    }

    private static void MoveIfExists(string from, string to, List<(string, string)> moves)
    {
        if (File.Exists(from))
        {
            // A move is recorded only after it succeeds, so rollback never tries to undo a move
            // that did not happen.
            File.Move(from, to);
            moves.Add((from, to));
        }
        else if (Directory.Exists(from))
        {
            Directory.Move(from, to);
            moves.Add((from, to));
        }
    }

    /// <summary>Kopie in den Zusatzordner; Fehler sind nur hinweisend.</summary>
    private async Task<(string? FilePath, string? Error)> CopyToSecondaryAsync(
        string backupFile, CancellationToken cancellationToken)
    {
        var folder = await settings.GetAsync<string?>(SettingKeys.BackupSecondaryFolder, null, cancellationToken);
        // A blank or missing setting means no secondary folder; this is neither success nor error.
        if (string.IsNullOrWhiteSpace(folder)) return (null, null);
        try
        {
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, Path.GetFileName(backupFile));
            var temp = target + ".tmp";
            await using (var source = File.OpenRead(backupFile))
            await using (var destination = File.Create(temp))
                await source.CopyToAsync(destination, cancellationToken);
            // The copy gets its final name only when complete and replaces a same-named archive
            // already there.
            File.Move(temp, target, overwrite: true);
            // The external timestamp is updated only after a successful copy, so failures keep the
            // overdue warning active.
            await settings.SetAsync(SettingKeys.BackupLastExternalAt, DateTime.UtcNow, cancellationToken);
            ApplyRetention(folder, target);
            return (target, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Primäre Sicherung bleibt gültig, der Zusatzordner ist getrennt oder nicht erreichbar
            return (null, ex.Message);
        }
    }

    private static void ApplyRetention(string folder, string justWritten)
    {
        // The archive just written is passed along so the selection can keep it; files that cannot
        // be deleted are skipped.
        foreach (var file in BackupRetention.FilesToDelete(
                     Directory.EnumerateFiles(folder, "Sicherung_*.zip"), justWritten))
            try { File.Delete(file); } catch (IOException) { }
    }

    private async Task<string?> GetStoredPasswordAsync(CancellationToken cancellationToken)
    {
        var protectedPassword = await settings.GetAsync<string?>(
            SettingKeys.BackupProtectedPassword, null, cancellationToken);
        // The setting holds only the protected form; it is unprotected here on each use.
        return protectedPassword is null ? null : secrets.Unprotect(protectedPassword);
    }

    private static IEnumerable<(string Entry, string File)> FolderEntries(string folder, string entryPrefix)
    {
        if (!Directory.Exists(folder)) return [];
        // Example: the photos file Kunde\a.jpg becomes the entry "Fotos/Kunde/a.jpg"; a missing
        // folder contributes nothing.
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => (
                Entry: entryPrefix + "/" + Path.GetRelativePath(folder, file).Replace('\\', '/'),
                File: file));
    }

    private static string UniqueBackupPath(string folder, DateTime now)
    {
        var candidate = now;
        string path;
        // If the name for this time already exists, one second is added and the next name is tried
        // until a free one is found.
        while (File.Exists(path = Path.Combine(folder, BackupRetention.FileNameFor(candidate))))
            candidate = candidate.AddSeconds(1);
        return path;
    }

    private static async Task<string> HashFileAsync(string file, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(file);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Lowercase hex matches HashFile, so the hashes stored at creation and computed at restore
        // compare as equal strings.
        return Convert.ToHexStringLower(hash);
    }

    private static string HashFile(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void TryDeleteDirectory(string directory)
    {
        // Cleanup failures are ignored so they never hide the result or exception of the actual
        // operation.
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
