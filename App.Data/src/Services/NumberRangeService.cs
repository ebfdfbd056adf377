/*
 * Reads and changes the numbering sequences stored per NumberRangeType, each call on its own
 * short-lived context from the factory. GetAsync returns a detached copy. UpdateAsync loads the
 * tracked row inside a transaction and validates the requested format and next value against it.
 * Only when something differs does it append an audit entry, assign the new values and commit both
 * together.
 */
using App.Core.Audit;
using App.Core.Domain;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// Nummernkreise für Rechnungen, Gutschriften und Referenzzeilen.
/// </summary>
public sealed class NumberRangeService
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public NumberRangeService(IDbContextFactory<AppDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<NumberRange> GetAsync(NumberRangeType type, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // FirstAsync throws when no range of this type exists rather than returning null, and
        // AsNoTracking leaves the returned entity detached from any context.
        return await db.NumberRanges.AsNoTracking().FirstAsync(r => r.Type == type, cancellationToken);
    }

    /// <summary>
    /// Prüft die Änderung, bevor gespeichert wird — nicht erst bei der ersten Vergabe.
    /// </summary>
    public async Task UpdateAsync(
        NumberRangeType type,
        string format,
        long nextValue,
        bool resetYearly,
        CancellationToken cancellationToken = default)
    {
        // Trimming before the comparison means a format that differs only in surrounding spaces
        // counts as unchanged and is not logged.
        format = format.Trim();

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The transaction spans the read, the audit entry and the save, so they commit together or
        // not at all.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        var range = await db.NumberRanges.FirstAsync(r => r.Type == type, cancellationToken);
        DomainValidationException.ThrowIfAny(NumberRangeValidator.ValidateChange(range, format, nextValue));

        // Nur eine echte Änderung protokollieren.
        if (range.Format != format || range.NextValue != nextValue || range.ResetYearly != resetYearly)
        {
            // The audit text is built before the assignments below so it can show the old values
            // next to the new ones.
            await AuditLog.AppendAsync(
                db, AuditActions.NumberRangeChanged, nameof(NumberRange), range.Id,
                $"{type}: Format {range.Format} → {format}, nächste Nummer {range.NextValue} → {nextValue}, jährlich neu: {resetYearly}",
                cancellationToken);

            range.Format = format;
            range.NextValue = nextValue;
            range.ResetYearly = resetYearly;

            await db.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        }
    }
}
