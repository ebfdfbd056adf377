/*
 * Derives every storage location from one root, which the constructor makes absolute once, so
 * later changes of the working directory do not move it. The path properties recompute their
 * Path.Combine result on each access and never touch the disk. EnsureCreated builds part of that
 * tree on disk. The design-time factory gives EF tooling a context through the same
 * Database.Configure call as the app, aimed at a file in the temp folder.
 */
using App.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace App.Data;

/// <summary>
/// Alle Pfade der Datenablage.
/// </summary>
public sealed class DataPaths(string root)
{
    /// <summary>Absolute Wurzel; über eine <see cref="BootstrapConfig"/> austauschbar.</summary>
    public string Root { get; } = Path.GetFullPath(root);

    public string DatabaseFile => Path.Combine(Root, "daten.db");
    public string ArchiveFolder => Path.Combine(Root, "Archiv");
    /// <summary>
    /// Nested under ArchiveFolder, so it moves along when the archive path changes.
    /// </summary>
    public string MonthClosingFolder => Path.Combine(ArchiveFolder, "Monatsabschluesse");
    public string BackupFolder => Path.Combine(Root, "Sicherungen");
    public string LogFolder => Path.Combine(Root, "Logs");
    public string CompanyFolder => Path.Combine(Root, "Firma");
    public string PhotosFolder => Path.Combine(Root, "Fotos");

    /// <summary>Standard-Ort im lokalen Anwendungsdatenordner.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppInfo.DataFolderName);

    public void EnsureCreated()
    {
        // Root is created first. CreateDirectory also builds missing parent folders and does
        // nothing for folders that already exist, so calling this again is no error.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ArchiveFolder);
        Directory.CreateDirectory(BackupFolder);
        Directory.CreateDirectory(LogFolder);
        Directory.CreateDirectory(CompanyFolder);
    }
}

/// <summary>Factory für 'dotnet ef' ohne Config-Objekt (temporärer Ordner reicht für Modellvergleich/Skript).</summary>
internal sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<AppDbContext>();
        Database.Configure(options, Path.Combine(Path.GetTempPath(), "design-time.db"));
        return new AppDbContext(options.Options);
    }
}
