using App.Core.Audit;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// Hängt Einträge an den manipulationssicheren Änderungslog an. Der Hash-Chain-Link entsteht
/// hier, nicht in der Oberfläche - so kann kein Aufrufer ihn fälschen. Liegt der Vorgänger nur
/// vorgemerkt im Kontext, wird er nicht extra gelesen, damit die Kette nicht auseinanderläuft.
/// </summary>
public static class AuditLog
{
    /// <summary>Hängt einen Eintrag an den Kontext an; gespeichert wird er vom Aufrufer.</summary>
    public static async Task AppendAsync(AppDbContext db, string action, string entityType,
        Guid? entityId, string summary, CancellationToken cancellationToken = default)
    {
        // Look in the change tracker first, so several entries appended before one save chain onto
        // each other instead of all linking to the last stored entry. Only if nothing is pending
        // is the database read; on an empty log previous stays null.
        var previous = db.ChangeTracker.Entries<AuditLogEntry>().Where(e => e.State == EntityState.Added)
                           .Select(e => e.Entity).OrderByDescending(e => e.Sequence).FirstOrDefault()
                       ?? await db.AuditLog.AsNoTracking()
                              .OrderByDescending(e => e.Sequence).FirstOrDefaultAsync(cancellationToken);

        var entry = new AuditLogEntry
        {
            Timestamp = DateTime.UtcNow,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            Summary = summary,
        };
        // The link is set before Add, while previous is still the newest entry.
        AuditChain.Link(entry, previous);
        db.AuditLog.Add(entry);
    }

    /// <summary>
    /// Prüft die Änderungslog-Kette. Null, solange sie lückenlos ist, sonst die Folge des ersten
    /// kaputten Eintrags. Läuft in einem eigenen Kontext.
    /// </summary>
    public static async Task<long?> VerifyAsync(IDbContextFactory<AppDbContext> contextFactory,
        CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Sorted by Sequence, because checking the chain needs each entry right after its
        // predecessor.
        var log = await db.AuditLog.AsNoTracking().OrderBy(e => e.Sequence).ToListAsync(cancellationToken);
        return AuditChain.FindFirstBrokenEntry(log);
    }
}
