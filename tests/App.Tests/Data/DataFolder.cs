/*
 * Builds a throwaway data folder with a unique name under the system temp directory and registers
 * the data services in a dependency-injection container around its database file. Disposing it
 * deletes the folder again. Constructing it directly gives a folder with no migration run yet,
 * while CreateAsync runs DatabaseUpgrade first. Every service is a singleton, so services resolved
 * from one folder share the same context factory and paths. Secrets pass through a protector that
 * only reverses the text.
 */
using App.Core.Security;
using App.Core.Settings;
using App.Data;
using App.Data.Backup;
using App.Data.Services;
using App.Data.Settings;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace App.Tests.Data;

/// <summary>A temporary data folder with the data services joined as the desktop joins them.</summary>
public sealed class DataFolder : IDisposable
{
    public DataPaths Paths { get; }
    public ServiceProvider Services { get; }

    public DataFolder()
    {
        // A GUID in "N" format (32 hex digits, no dashes) gives each test its own folder, so
        // parallel tests do not share a database file.
        Paths = new DataPaths(Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N")));
        Paths.EnsureCreated();
        var services = new ServiceCollection();
        services.AddSingleton(Paths);
        // The factory is a singleton so the singleton services can depend on it; each context it
        // creates is a fresh one on the same file.
        services.AddDbContextFactory<AppDbContext>(o => Database.Configure(o, Paths.DatabaseFile), ServiceLifetime.Singleton);
        services.AddSingleton<ISettingsStore, DbSettingsStore>();
        services.AddSingleton<ISecretProtector, ReversingProtector>();
        services.AddSingleton<CompanyProfileService>();
        services.AddSingleton<CustomerService>();
        services.AddSingleton<CatalogService>();
        services.AddSingleton<UnitService>();
        services.AddSingleton<TextTemplateService>();
        services.AddSingleton<NumberRangeService>();
        services.AddSingleton<BackupService>();
        services.AddSingleton<DatabaseUpgrade>();
        Services = services.BuildServiceProvider();
    }

    /// <summary>
    /// GetRequiredService throws rather than returning null when T is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public IDbContextFactory<AppDbContext> Db => Get<IDbContextFactory<AppDbContext>>();

    /// <summary>A data folder with an up-to-date database.</summary>
    public static async Task<DataFolder> CreateAsync()
    {
        var folder = new DataFolder();
        // The constructor only creates the folder; the schema and seed data exist only after the
        // upgrade has run.
        await folder.Get<DatabaseUpgrade>().RunAsync();
        return folder;
    }

    public void Dispose()
    {
        Services.Dispose();
        // Pooled SQLite connections keep the database file open; clearing the pools releases it so
        // the directory can be deleted.
        SqliteConnection.ClearAllPools();
        // An IOException from a file still in use is swallowed so disposal does not fail a test;
        // the folder then stays in the temp directory.
        try { Directory.Delete(Paths.Root, recursive: true); } catch (IOException) { }
    }

    /// <summary>Test protector: reverses the text, so a stored password is not the plain one.</summary>
    private sealed class ReversingProtector : ISecretProtector
    {
        /// <summary>
        /// Reversal is its own inverse, so Unprotect(Protect(s)) gives s back; for example "abc" is
        /// stored as "cba". Unprotect passes null through.
        /// </summary>
        public string Protect(string plainText) => new(plainText.Reverse().ToArray());
        public string? Unprotect(string? protectedText) => protectedText is null ? null : new(protectedText.Reverse().ToArray());
    }
}
