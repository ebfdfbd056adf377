using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Data.Sqlite;

namespace App.Data;

/// <summary>
/// Verbindung und Migration der App-Datenbank.
/// </summary>
public static class Database
{
    /// <summary>
    /// Verbindungszeichenfolge zur SQLite-Datei: Lesen, Schreiben und Anlegen, ohne Verbindungspool.
    /// </summary>
    public static string ConnectionString(string databaseFile)
    {
        // With pooling off, closing a connection releases the SQLite file. A pooled connection
        // would keep it open after the context is disposed.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };
        return builder.ToString();
    }

    public static void Configure(DbContextOptionsBuilder options, string databaseFile)
        => options.UseSqlite(ConnectionString(databaseFile));

    /// <summary>
    /// Spielt alle noch nicht angewendeten Migrationen ein und schaltet die Datei
    /// danach in den WAL-Modus.
    /// </summary>
    public static async Task MigrateAsync(IDbContextFactory<AppDbContext> contextFactory,
                                          CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await db.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", cancellationToken).ConfigureAwait(false);
    }
}
