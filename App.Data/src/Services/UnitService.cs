/*
 * Lists, adds and deletes units, each call on its own context from the factory. AddAsync
 * normalises the input, rejects a name already in use and places the new unit after the highest
 * sort order. DeleteAsync refuses system units and units still referenced by catalog items.
 */
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

public sealed class UnitService
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public UnitService(IDbContextFactory<AppDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<IReadOnlyList<Unit>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Units.AsNoTracking().OrderBy(u => u.SortOrder).ThenBy(u => u.Name).ToListAsync(cancellationToken);
    }

    public async Task<Unit> AddAsync(string name, string code, CancellationToken cancellationToken = default)
    {
        name = name.Trim();
        // The code is stored upper-case; an empty code falls back to C62 below.
        code = code.Trim().ToUpperInvariant();
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Uniqueness is checked on the trimmed name only; codes may repeat.
        if (await db.Units.AnyAsync(u => u.Name == name, cancellationToken))
        {
            throw new DomainValidationException(nameof(Unit.Name), string.Format(Messages.Unit_NameTaken, name));
        }

        // Casting to int? makes MaxAsync return null on an empty table, and null + 1 stays null,
        // so the first unit gets 1; with a current maximum of 4 the new unit gets 5.
        var unit = new Unit
        {
            Name = name,
            Code = code.Length == 0 ? "C62" : code,
            SortOrder = await db.Units.MaxAsync(u => (int?)u.SortOrder, cancellationToken) + 1 ?? 1,
        };

        db.Units.Add(unit);
        await db.SaveChangesAsync(cancellationToken);
        return unit;
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // FirstAsync throws when the id does not exist.
        var unit = await db.Units.FirstAsync(u => u.Id == id, cancellationToken);
        if (unit.IsSystem)
        {
            throw new DomainValidationException(nameof(Unit), Messages.Unit_System);
        }

        // A unit still used by any catalog item cannot be removed.
        if (await db.CatalogItems.AnyAsync(i => i.UnitId == id, cancellationToken))
        {
            throw new DomainValidationException(nameof(Unit), Messages.Unit_InUse);
        }

        db.Units.Remove(unit);
        await db.SaveChangesAsync(cancellationToken);
    }
}
