namespace App.Core.Audit;

/// <summary>
/// Ein Eintrag im manipulationssicheren Prüfprotokoll. Sequenz, Vorgängerhash
/// und Hash bilden eine verkettete Kette: wer einen Eintrag ändert oder loslöst,
/// bricht die Kette – das lässt sich jederzeit nachrechnen.
/// </summary>
public sealed class AuditLogEntry
{
    /// <summary>
    /// Not part of the hash, so changing Id never breaks the chain.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Lückenlose, aufsteigende Folgenummer – Anker der Kette.</summary>
    public long Sequence { get; set; }

    public DateTime Timestamp { get; set; }

    /// <summary>Maschinenlesbarer Aktionsname, z. B. DocumentCancelled.</summary>
    public string Action { get; set; } = "";

    public string EntityType { get; set; } = "";
    public Guid? EntityId { get; set; }

    /// <summary>Klartext-Zusammenfassung für die Anzeige.</summary>
    public string Summary { get; set; } = "";

    /// <summary>
    /// Empty until AuditChain.Link fills it; an unlinked entry fails verification.
    /// </summary>
    public string PreviousHash { get; set; } = "";
    public string Hash { get; set; } = "";
}
