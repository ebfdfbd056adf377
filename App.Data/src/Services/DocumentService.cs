using System.Text.Json;
using App.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

public sealed partial class DocumentService
{
    /// <summary>
    /// Vergibt die Belegnummer zum Finalisieren -- aus dem aktuellen
    /// Nummernkreis. Eine Revision übernimmt die Nummer ihrer ersten
    /// Version mit angehängter Revisionsnummer (Angebot 400 → 400-2).
    /// Der Beleg wird hier nicht gespeichert.
    /// </summary>
    public async Task<string> AllocateNumberAsync(
        Document document,
        AppDbContext db,
        CancellationToken cancellationToken = default)
    {
        // Revision: die Nummer der ersten Version des Belegs plus die
        // laufende Revisionsnummer -- redaktionell, ohne eigenen Kreis.
        if (document.Type == DocumentType.Offer && document.RevisionOfId is { } firstVersionId)
        {
            // FirstAsync throws if the first version no longer exists; it is read untracked
            // because only its number is needed.
            var predecessor = await db.Documents.AsNoTracking()
                .FirstAsync(d => d.Id == firstVersionId, cancellationToken);
            // If the first version has no number yet, the revision falls through and draws from
            // the offer range.
            if (predecessor.Number is { } baseNumber)
                return $"{baseNumber}-{document.Revision}";
        }

        // Invoices and cancellations draw from the invoice range.
        var rangeType = document.Type switch
        {
            DocumentType.Offer => NumberRangeType.Offer,
            DocumentType.OrderConfirmation => NumberRangeType.OrderConfirmation,
            DocumentType.Reminder => NumberRangeType.Reminder,
            _ => NumberRangeType.Invoice,
        };
        var range = await db.NumberRanges.FirstAsync(r => r.Type == rangeType, cancellationToken);
        while (true)
        {
            // The range entity is tracked, so what Allocate changes is saved with the caller's
            // SaveChanges. The loop repeats until a number is found that no document uses yet.
            var number = range.Allocate(document.Date);
            if (!await db.Documents.AnyAsync(d => d.Number == number, cancellationToken))
                return number;
        }
    }

    /// <summary>
    /// Each invalid character becomes an underscore, e.g. "400/2" becomes "400_2".
    /// </summary>
    private static string SafeFileName(string number) =>
        string.Concat(number.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    private static void DeleteAll(IEnumerable<string> files)
    {
        foreach (var file in files) DeleteIfExists(file);
    }

    private static void DeleteIfExists(string? file)
    {
        // Null paths and files already gone are skipped.
        if (file != null && File.Exists(file)) File.Delete(file);
    }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    private static readonly JsonSerializerOptions SnapshotJson = new() { WriteIndented = false };

    /// <summary>
    /// Static with one permit, so only one finalize runs at a time across all instances.
    /// </summary>
    private static readonly SemaphoreSlim FinalizeGate = new(1, 1);
}
