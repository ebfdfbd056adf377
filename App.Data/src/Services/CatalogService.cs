/*
 * Maintains catalog items: searching, lookup, single save, batch import, deletion and suggesting
 * the next number. Each method uses its own short-lived context. Every write goes through
 * ValidateAsync, which trims fields and enforces a unique non-empty number. Every write also goes
 * through Detached, which copies the item into a fresh entity that carries only the unit's key.
 * The batch import validates and adds all items, then writes one audit entry, inside a single
 * transaction.
 */
using App.Core.Audit;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;

using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// Stammdaten-Datei der wiederkehrenden Texte (Leistungsnummer, Bezeichnung,
/// Preise, MwSt-Satz). Beim Anlegen einer Position wird der gespeicherte
/// Stand übernommen — Änderungen hier wirken nicht auf alte Belege.
/// </summary>
public sealed class CatalogService(IDbContextFactory<AppDbContext> contextFactory)
{
    /// <summary>
    /// Inactive items are hidden unless includeInactive is set. Sorting happens in memory after
    /// loading.
    /// </summary>
    public async Task<IReadOnlyList<CatalogItem>> ListAsync(
        string? search = null,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        var query = db.CatalogItems.AsNoTracking().Include(i => i.Unit).AsQueryable();
        if (!includeInactive) query = query.Where(i => i.IsActive);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is wrapped in LIKE wildcards, so % or _ typed by the user also act as
            // wildcards.
            var pattern = $"%{search.Trim()}%";
            // Null long text or category is compared as an empty string, so it matches only when
            // the pattern could match an empty string.
            query = query.Where(i =>
                EF.Functions.Like(i.Number, pattern) ||
                EF.Functions.Like(i.ShortText, pattern) ||
                EF.Functions.Like(i.LongText ?? "", pattern) ||
                EF.Functions.Like(i.Category ?? "", pattern));
        }

        var items = await query.ToListAsync(cancellationToken);
        // Nummernreihenfolge natürlich ("1.10" nach "1.9") — das DBMS sortiert
        // Ziffern rein lexikografisch. Ohne Nummer zuletzt, nach Bezeichnung.
        return items
            .OrderBy(i => i.Number.Length == 0)
            .ThenBy(i => i.Number, NaturalStringComparer.Instance)
            .ThenBy(i => i.ShortText, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns null when no item has this Id.
    /// </summary>
    public async Task<CatalogItem?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.CatalogItems.AsNoTracking()
            .Include(i => i.Unit)
            .FirstOrDefaultAsync(i => i.Id == id, cancellationToken);
    }

    /// <summary>
    /// Inserts when the Id is unknown, otherwise overwrites the stored row. Validation runs first
    /// and trims the caller's item.
    /// </summary>
    public async Task SaveAsync(CatalogItem item, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await ValidateAsync(db, item, cancellationToken);

        var existing = await db.CatalogItems.FirstOrDefaultAsync(i => i.Id == item.Id, cancellationToken);
        if (existing is null)
        {
            // Attach the FK scalar, not the nav prop: otherwise EF cascades a
            // re-insert of the (already tracked) unit.
            db.CatalogItems.Add(Detached(item));
        }
        else
        {
            // SetValues copies every scalar from the detached copy, including Id and CreatedAt.
            db.Entry(existing).CurrentValues.SetValues(Detached(item));
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Legt alle Leistungen in einer Transaktion an — ein kaputter Satz
    /// verseucht nie die Hälfte. Mit <paramref name="sourceDescription"/> als
    /// einzigem Journaleintrag: so landet ein Anbieter-Bezug im Journal, nicht
    /// jede seiner Leistungen.
    /// </summary>
    public async Task CreateManyAsync(
        IReadOnlyList<CatalogItem> items,
        string sourceDescription,
        CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        foreach (var item in items)
        {
            // Validation also checks the context's Local entries. A second item in the batch with
            // an already-used number is therefore rejected before anything is saved.
            await ValidateAsync(db, item, cancellationToken);
            db.CatalogItems.Add(Detached(item));
        }

        // One audit entry for the whole batch, without an entity id, giving the item count and the
        // source.
        await AuditLog.AppendAsync(db, AuditActions.DataImported, "CatalogItem", null,
            $"{items.Count} Leistungen importiert aus {sourceDescription}",
            cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Deletes directly in the database without loading the item. An unknown Id affects no rows
        // and raises no error.
        await db.CatalogItems.Where(i => i.Id == id).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<string> SuggestNumberAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Zahlennummern fortschreiben; nicht numerische zählen als 0.
        var numbers = await db.CatalogItems.AsNoTracking()
            .Select(i => i.Number)
            .ToListAsync(cancellationToken);

        // Numbers "7", "12", "A-3" and "" read as 7, 12, 0 and 0, so the suggestion is "13". An
        // empty table gives "1". A number like "1.9" is not a whole number and counts as 0.
        var maximum = numbers
            .Select(n => long.TryParse(n, out var v) ? v : 0)
            .DefaultIfEmpty(0)
            .Max();

        return (maximum + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static async Task ValidateAsync(AppDbContext db, CatalogItem item, CancellationToken cancellationToken)
    {
        // Trimming changes the caller's object as well as what gets stored.
        item.Number = item.Number.Trim();
        item.ShortText = item.ShortText.Trim();

        // Leistungsnummer frei lassen, sonst eindeutig.
        var errors = CatalogItemValidator.Validate(item).ToList();
        if (item.Number.Length > 0)
        {
            // Checks both stored rows and entities added but not yet saved. Matching the same Id
            // is excluded, so an update does not clash with itself.
            var taken = await db.CatalogItems.AnyAsync(
                            i => i.Number == item.Number && i.Id != item.Id, cancellationToken)
                        || db.CatalogItems.Local.Any(i => i.Number == item.Number && i.Id != item.Id);
            if (taken) errors.Add(new("Number", string.Format(Messages.Catalog_NumberTaken, item.Number)));
        }

        // Throws once, with every collected error.
        DomainValidationException.ThrowIfAny(errors);
    }

    /// <summary>
    /// The unit key falls back to the navigation's Id. Category is trimmed and stored as null when
    /// blank; long text is copied unchanged.
    /// </summary>
    private static CatalogItem Detached(CatalogItem item) => new()
    {
        Id = item.Id,
        Number = item.Number,
        ShortText = item.ShortText,
        LongText = item.LongText,
        UnitId = item.UnitId ?? item.Unit?.Id,
        PurchasePrice = item.PurchasePrice,
        SalesPrice = item.SalesPrice,
        MarkupPercent = item.MarkupPercent,
        VatRate = item.VatRate,
        ItemType = item.ItemType,
        Category = string.IsNullOrWhiteSpace(item.Category) ? null : item.Category.Trim(),
        IsActive = item.IsActive,
        CreatedAt = item.CreatedAt,
    };
}
