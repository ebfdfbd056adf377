/*
 * Manages text templates grouped by area, each method opening its own context from the factory.
 * SaveAsync trims and checks the name, clears the default flag on the area's other templates when
 * the saved one is marked default, then inserts or updates by Id. ListAsync and DeleteAsync query
 * the table directly.
 */
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

public sealed class TextTemplateService
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public TextTemplateService(IDbContextFactory<AppDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<IReadOnlyList<TextTemplate>> ListAsync(
        TextTemplateArea? area = null,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<TextTemplate> query = db.TextTemplates.AsNoTracking();
        // A null area skips the filter and lists templates of every area.
        if (area is { } filter)
        {
            query = query.Where(t => t.Area == filter);
        }

        // Descending on the bool puts the area's default template (true) ahead of the others
        // before sorting by name.
        return await query
            .OrderBy(t => t.Area)
            .ThenByDescending(t => t.IsDefault)
            .ThenBy(t => t.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Legt die Vorlage an oder aktualisiert sie.
    /// Wird sie als Standard gesetzt, verliert die bisherige Standardvorlage dieses Bereichs das Flag.
    /// </summary>
    public async Task SaveAsync(TextTemplate template, CancellationToken cancellationToken = default)
    {
        template.Name = template.Name.Trim();
        if (template.Name.Length == 0)
        {
            // An empty or whitespace-only name fails here, before any context is opened.
            throw new DomainValidationException(nameof(TextTemplate.Name), Messages.Catalog_ShortTextRequired);
        }

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        if (template.IsDefault)
        {
            // ExecuteUpdateAsync runs at once in the database, apart from the later
            // SaveChangesAsync, and excludes the template itself by Id.
            await db.TextTemplates
                .Where(t => t.Area == template.Area && t.Id != template.Id && t.IsDefault)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.IsDefault, false), cancellationToken);
        }

        var existing = await db.TextTemplates.FirstOrDefaultAsync(t => t.Id == template.Id, cancellationToken);
        if (existing is null)
        {
            db.TextTemplates.Add(template);
        }
        else
        {
            // SetValues copies the incoming template's property values onto the tracked entity, so
            // only changed columns are written.
            db.Entry(existing).CurrentValues.SetValues(template);
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Deletes without loading the row; an unknown id affects zero rows and raises nothing.
        await db.TextTemplates.Where(t => t.Id == id).ExecuteDeleteAsync(cancellationToken);
    }
}
