using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace App.Core.Audit;

/// <summary>
/// Verkettet Prüfprotokoll-Einträge. Jeder Hash deckt den Vorgängerhash mit,
/// dadurch kann kein Eintrag nachträglich verändert, eingeschoben oder gelöscht
/// werden, ohne die Kette zu brechen.
/// </summary>
public static class AuditChain
{
    /// <summary>
    /// Stands in as the previous hash of the first entry; verification starts from the same value.
    /// </summary>
    public const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>Füllt Sequenz, Vorgänger und Hash eines neuen Eintrags.</summary>
    public static void Link(AuditLogEntry entry, AuditLogEntry? previous)
    {
        // A missing predecessor starts the chain at 1, matching the expected first sequence during
        // verification.
        entry.Sequence = (previous?.Sequence ?? 0) + 1;
        entry.PreviousHash = previous?.Hash ?? GenesisHash;
        // Must come last: the hash covers Sequence and PreviousHash set just above.
        entry.Hash = ComputeHash(entry);
    }

    /// <summary>Berechnet den kanonischen Hash eines Eintrags.</summary>
    public static string ComputeHash(AuditLogEntry entry)
    {
        // Unspecified timestamps are taken as already UTC rather than converted, so a value stored
        // without kind hashes the same after a reload.
        var timestamp = entry.Timestamp.Kind != DateTimeKind.Unspecified
            ? entry.Timestamp.ToUniversalTime()
            : DateTime.SpecifyKind(entry.Timestamp, DateTimeKind.Utc);

        // Feste Feldreihenfolge und feste Formate – die Zeitstempel laufen durch
        // die verlustfreie O-/D-Formatierung statt durch Kulturchaos, damit der
        // Hash nach einer Sicherung und Wiederherstellung reproduzierbar bleibt.
        var canonical = string.Join('\u001f',
            entry.Sequence.ToString(CultureInfo.InvariantCulture),
            timestamp.ToString("O", CultureInfo.InvariantCulture),
            entry.Action,
            entry.EntityType,
            entry.EntityId?.ToString("D") ?? "",
            entry.Summary,
            entry.PreviousHash);

        // Lowercase hex; the stored Hash is compared as an ordinal string, so the casing must
        // never change.
        return Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Prüft die ganze Kette. Liefert die erwartete Sequenz an der Stelle des
    /// ersten Bruchs – oder null, wenn alles stimmt.
    /// </summary>
    /// <param name="orderedEntries">Einträge in aufsteigender Sequenz.</param>
    public static long? FindFirstBrokenEntry(IEnumerable<AuditLogEntry> orderedEntries)
    {
        // Entries must arrive in ascending sequence; any other order reports a break at the first
        // misplaced one.
        var previousHash = GenesisHash;
        long expectedSequence = 1;

        foreach (var entry in orderedEntries)
        {
            // A gap, a reordered entry, a foreign predecessor hash or an edited field all report
            // the sequence where the chain was expected to continue.
            if (entry.Sequence != expectedSequence || entry.PreviousHash != previousHash
                || entry.Hash != ComputeHash(entry))
                return expectedSequence;

            previousHash = entry.Hash;
            expectedSequence++;
        }

        // An empty sequence also counts as unbroken.
        return null;
    }
}
