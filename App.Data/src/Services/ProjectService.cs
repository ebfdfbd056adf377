/*
 * Reads and writes projects and links documents and expenses to them. The read paths load the
 * non-reminder documents in bulk, with their payments, reminder state and billable cost, and pass
 * them to ProjectRules for status and figures. Status is derived at read time and never stored. A
 * save either updates an existing row, keeping its number and creation time, or checks the feature
 * gate and draws a number inside a transaction. Deletion is refused while content refers to the
 * project.
 */
using App.Core.Audit;
using App.Core.Calculation;
using App.Core.Domain;
using App.Core.Licensing;
using App.Core.Payments;
using App.Core.Projects;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace App.Data.Services;

/// <summary>
/// Projekte, Mengengerüste, Fortschritt. Ein Projekt ist kein Beleg – also keine
/// Belegregeln, nur der eigene Vertrag und eine eigene Nummer.
///
/// Was hier berechnet wird, ist Logik und lebt in App.Core: Kosten einer Zeile (Costing), Summen und
/// Fälligkeit (Payments.OpenItems), die Statusregel (ProjectRules). Der Dienst lädt die Belege,
/// reicht sie durch und übersetzt das Ergebnis – persistieren tut die Statusableitung nie.
/// </summary>
public sealed class ProjectService
{
    /// <summary>
    /// A new context is created per call and disposed at its end, so no tracked state survives
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbContextFactory;
    /// <summary>
    /// Optional. When it is null, creating a project is never blocked.
    /// </summary>
    private readonly IFeatureGate? _features;
    /// <summary>
    /// Optional. When it is null, deleting a project removes its photo rows but leaves the photo
    /// files.
    /// </summary>
    private readonly DataPaths? _paths;

    public ProjectService(IDbContextFactory<AppDbContext> contextFactory, IFeatureGate? features = null, DataPaths? paths = null)
    {
        _dbContextFactory = contextFactory;
        _features = features;
        _paths = paths;
    }

    // --------------------------------------------------------------- Liste

    /// <summary>Die Projektliste, mit Status und Kennzahlen. Gefiltert und sortiert wird nach dem Laden, im Speicher.</summary>
    public async Task<IReadOnlyList<ProjectListItem>> ListAsync(
        string? search = null, bool includeClosed = true, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // All projects are loaded, closed ones included, because status comes from the documents
        // and cannot be filtered in the query.
        var projects = await db.Projects.AsNoTracking().ToListAsync(cancellationToken);
        var ids = projects.Select(p => p.Id).ToList();

        // Belege und Ausgaben in je einer Abfrage, nicht eine Abfrage pro Projekt.
        var documents = await LoadDocumentsAsync(db, d => d.ProjectId != null && ids.Contains(d.ProjectId!.Value), cancellationToken);
        // A project without documents gets an empty sequence from the lookup, not a missing key.
        var byProject = documents.ToLookup(d => d.ProjectId);

        // Projects without expenses are absent from this dictionary, so GetValueOrDefault gives
        // them 0.
        var receipts = await ReceiptsNetAsync(db, ids, cancellationToken);
        var customers = await CustomerNamesAsync(db, projects.Select(p => p.CustomerId), cancellationToken);

        IEnumerable<ProjectListItem> items = projects.Select(p =>
        {
            var own = byProject[p.Id].Select(d => d.Info).ToList();
            return new ProjectListItem(
                p.Id,
                p.Number,
                p.Name,
                p.CustomerId,
                p.CustomerId is { } cid ? customers.GetValueOrDefault(cid, "") : "",
                p.SiteText,
                p.StartDate,
                p.PlannedEnd,
                ProjectRules.StatusOf(p.ManualStatus, own),
                ProjectRules.FiguresOf(own, receipts.GetValueOrDefault(p.Id)),
                p.UpdatedAt);
        });

        // Filtering uses the derived status, so a project counts as closed only when ProjectRules
        // yields Completed or Cancelled.
        if (!includeClosed)
            items = items.Where(i => i.Status is not (ProjectStatus.Completed or ProjectStatus.Cancelled));

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed term is matched as a case-insensitive substring under the current
            // culture. SiteText can be null here, hence the fallback to "".
            var term = search.Trim();
            items = items.Where(i =>
                i.Number.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || i.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || i.CustomerName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (i.SiteText ?? "").Contains(term, StringComparison.CurrentCultureIgnoreCase));
        }

        // Sorted so the most recently changed project comes first. The projection above runs only
        // now, when the list is materialized.
        return items.OrderByDescending(i => i.UpdatedAt).ToList();
    }

    /// <summary>Ein einzelnes Projekt, ungetrackt. Null, wenn es das Projekt nicht gibt.</summary>
    public async Task<Project?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
    }

    /// <summary>Belege eines Projekts, samt Zahlungslage, Mahnlage und Kosten – Grundlage für alles, was unter dem Projekt hängt.</summary>
    private static async Task<List<LoadedDocument>> LoadDocumentsAsync(
        AppDbContext db,
        System.Linq.Expressions.Expression<Func<Document, bool>> filter,
        CancellationToken cancellationToken)
    {
        // Reminders are excluded from the loaded documents and count only through the reminded
        // set. Lines are included for the cost sum.
        var documents = await db.Documents.AsNoTracking()
            .Include(d => d.Lines)
            .Where(filter)
            .Where(d => d.Type != DocumentType.Reminder)
            .ToListAsync(cancellationToken);

        var invoiceIds = documents.Where(d => d.Type == DocumentType.Invoice).Select(d => d.Id).ToList();

        // Payments are fetched for invoices only. A reminder counts only if it is finalized and
        // its PredecessorId points to one of these invoices.
        var payments = (await db.Payments.AsNoTracking()
            .Where(p => invoiceIds.Contains(p.DocumentId))
            .ToListAsync(cancellationToken))
            .ToLookup(p => p.DocumentId);

        // Mahnzustand beantwortet sich auch ohne den Mahnlauf: zu welchem Beleg ist schon gemahnt
        // worden?
        var reminded = (await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocumentType.Reminder && d.FinalizedAt != null && d.PredecessorId != null && invoiceIds.Contains(d.PredecessorId!.Value))
            .Select(d => d.PredecessorId!.Value)
            .ToListAsync(cancellationToken))
            .ToHashSet();

        // Read once so that every document is judged against the same day.
        var today = Today;
        return documents.Select(d =>
        {
            // Documents that OpenItems cannot treat as payable get no state, so Open falls back to
            // 0 and IsOverdue to false.
            var state = OpenItems.CanBePaid(d) ? OpenItems.StateOf(d, payments[d.Id]) : null;
            // Cost sums Costing.LineCost over billable lines only.
            var cost = d.Lines.Where(l => l.IsBillable).Sum(Costing.LineCost);

            // The key passed is RevisionOfId for a revised document and its own Id otherwise,
            // together with Revision.
            return new LoadedDocument(
                d.ProjectId,
                d,
                new ProjectDocument(
                    d.Id,
                    d.Type,
                    d.Status,
                    d.IsFinalized,
                    d.NetTotal,
                    state?.Open ?? 0m,
                    state?.IsOverdue(today) ?? false,
                    reminded.Contains(d.Id),
                    d.RevisionOfId ?? d.Id,
                    d.Revision,
                    cost));
        }).ToList();
    }

    /// <summary>Netto-Summe der Ausgaben je Projekt.</summary>
    private static async Task<Dictionary<Guid, decimal>> ReceiptsNetAsync(
        AppDbContext db, List<Guid> projectIds, CancellationToken cancellationToken) =>
        (await db.Expenses.AsNoTracking()
            .Where(e => e.ProjectId != null && projectIds.Contains(e.ProjectId!.Value))
            .ToListAsync(cancellationToken))
            .GroupBy(e => e.ProjectId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(e => e.NetTotal));

    private static async Task<Dictionary<Guid, string>> CustomerNamesAsync(
        AppDbContext db, IEnumerable<Guid?> ids, CancellationToken cancellationToken)
    {
        // OfType<Guid> drops the null ids and Distinct removes repeats. Customers that are not
        // found are simply absent from the result.
        var list = ids.OfType<Guid>().Distinct().ToList();
        return (await db.Customers.AsNoTracking().Where(c => list.Contains(c.Id)).ToListAsync(cancellationToken))
            .ToDictionary(c => c.Id, c => c.DisplayName);
    }

    // --------------------------------------------------------------- Detail

    /// <summary>Das Projektblatt: Stammdaten, alle Belege und Ausgaben, Kennzahlen. Null, wenn es das Projekt nicht gibt.</summary>
    public async Task<ProjectDetail?> GetDetailAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var project = await db.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
        if (project is null)
            return null;

        var documents = await LoadDocumentsAsync(db, d => d.ProjectId == id, cancellationToken);
        var expenses = await db.Expenses.AsNoTracking().Where(e => e.ProjectId == id).ToListAsync(cancellationToken);
        // All categories are loaded. An expense with a null or unknown category id gets an empty
        // category name.
        var categories = await db.ExpenseCategories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);
        // The helper gets a one-element collection here. A null CustomerId is dropped there and
        // results in an empty name.
        var customerNames = await CustomerNamesAsync(db, [project.CustomerId], cancellationToken);
        var customerName = project.CustomerId is { } customerId ? customerNames.GetValueOrDefault(customerId, "") : "";

        var own = documents.Select(d => d.Info).ToList();

        // Rows are ordered by date, then by number under ordinal comparison, so ties sort the same
        // under any culture.
        var rows = documents
            .Select(d => new ProjectDocumentRow(
                d.Document.Id, d.Document.Type, d.Document.Kind, d.Document.Status, d.Document.Number,
                d.Document.Date, d.Document.Subject, d.Document.NetTotal, d.Document.GrossTotal,
                d.Info.Open, d.Info.IsOverdue))
            .OrderBy(r => r.Date).ThenBy(r => r.Number, StringComparer.Ordinal)
            .ToList();

        var expenseRows = expenses
            .OrderBy(e => e.Date)
            .Select(e => new ExpenseListItem(
                e.Id, e.Date, e.Supplier, e.DocumentNumber,
                e.CategoryId is { } cid ? categories.GetValueOrDefault(cid, "") : "",
                e.NetTotal, e.TaxTotal, e.Gross, e.PaidOn,
                HasFile: e.FileName != null,
                e.FromEInvoice,
                e.MonthClosingId != null))
            .ToList();

        // Expense figures use the sum over this project's loaded expenses, the same quantity
        // ReceiptsNetAsync gives the list.
        return new ProjectDetail(
            project,
            customerName,
            ProjectRules.StatusOf(project.ManualStatus, own),
            ProjectRules.FiguresOf(own, expenses.Sum(e => e.NetTotal)),
            rows,
            expenseRows);
    }

    // --------------------------------------------------------------- Nummernkreis

    /// <summary>Die Nummer, die das nächste Projekt bekäme – zur Anzeige beim Anlegen, ohne den Zähler anzufassen.</summary>
    public async Task<string> PeekNumberAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // FirstAsync throws InvalidOperationException when no project number range exists.
        var range = await db.NumberRanges.AsNoTracking().FirstAsync(r => r.Type == NumberRangeType.Project, cancellationToken);
        return range.Peek(Today);
    }

    // --------------------------------------------------------------- Schreiben

    /// <summary>
    /// Nummer innerhalb einer Transaktion ziehen: bei einem Speicherfehler darf der
    /// Zähler nicht verbrannt sein. Existierendes Projekt wird geändert und behält seine Nummer.
    /// </summary>
    public async Task<Project> SaveAsync(Project project, CancellationToken cancellationToken = default)
    {
        // Trimming changes the caller's object. Blank optional texts become null, so "  " is
        // stored as null. Validation then sees the cleaned values.
        project.Name = project.Name.Trim();
        project.SiteText = Clean(project.SiteText);
        project.Description = Clean(project.Description);
        project.Notes = Clean(project.Notes);

        DomainValidationException.ThrowIfAny(ProjectValidator.Validate(project));

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // The existing row is loaded tracked so it can be updated in place.
        var existing = await db.Projects.FirstOrDefaultAsync(p => p.Id == project.Id, cancellationToken);
        if (existing is not null)
        {
            // Nummer und Anlagedatum sind nicht änderbar.
            var number = existing.Number;
            var created = existing.CreatedAt;
            // SetValues copies every scalar property, Number and CreatedAt included, which is why
            // both are saved beforehand and written back.
            db.Entry(existing).CurrentValues.SetValues(project);
            existing.Number = number;
            existing.CreatedAt = created;
            await db.SaveChangesAsync(cancellationToken);
            // Returns the tracked row, not the passed instance. Updates never consult the feature
            // gate.
            return existing;
        }

        // Only new projects are checked. A non-null reason aborts before the transaction starts
        // and before any number is drawn.
        var reason = _features?.BlockedReason(ProductFeature.Projects);
        if (reason is not null)
            throw new DomainValidationException("Project", reason);

        // Drawing the number, adding the row and writing the audit entry all happen in this
        // transaction. If anything throws before CommitAsync, disposing tx rolls it back.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        // The range is loaded tracked, so the counter change is written by SaveChangesAsync. The
        // loop asks for numbers until one is not held by any stored project, with one database
        // query per round.
        var range = await db.NumberRanges.FirstAsync(r => r.Type == NumberRangeType.Project, cancellationToken);

        // Schon vergebene Nummern werden übersprungen.
        do
            project.Number = range.Allocate(project.StartDate);
        while (await db.Projects.AnyAsync(p => p.Number == project.Number, cancellationToken));

        db.Projects.Add(project);
        // The audit entry goes through the same context inside the transaction, so a rollback
        // drops it as well.
        await AuditLog.AppendAsync(db, AuditActions.ProjectCreated, "Project", project.Id, $"Projekt {project.Number} angelegt", cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return project;
    }

    /// <summary>Löscht ein Projekt – nur, solange kein Beleg und keine Ausgabe daranhängt.</summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Any single document or expense blocks deletion, whatever its type or state.
        var hasContent = await db.Documents.AnyAsync(d => d.ProjectId == id, cancellationToken)
                         || await db.Expenses.AnyAsync(e => e.ProjectId == id, cancellationToken);
        if (hasContent)
            throw new DomainValidationException("Project", Messages.Project_DeleteNotAllowed);

        // Termine bleiben stehen und verlieren nur den Bezug zum Projekt.
        await db.Appointments.Where(a => a.ProjectId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.ProjectId, (Guid?)null), cancellationToken);

        // Before this step, appointments are kept and only lose their link. Both bulk statements
        // run at once without tracking. An unknown id deletes nothing and raises no error.
        await db.Projects.Where(p => p.Id == id).ExecuteDeleteAsync(cancellationToken);
        // Photo rows and files of the project are removed after the project row, on the same
        // context.
        await PhotoService.DeleteAllAsync(db, _paths, PhotoOwner.Project, id, cancellationToken);
    }

    // --------------------------------------------------------------- Zuordnung

    /// <summary>Ordnet einen Beleg einem Projekt zu – oder löst die Zuordnung (null).</summary>
    public async Task AssignDocumentAsync(Guid documentId, Guid? projectId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // A bulk update with no existence check. An unknown documentId changes no row.
        await db.Documents.Where(d => d.Id == documentId)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.ProjectId, projectId), cancellationToken);

        // Only the newly assigned project gets a fresh UpdatedAt. Passing null touches no project.
        await TouchAsync(db, projectId, cancellationToken);
    }

    /// <summary>Ordnet eine Ausgabe einem Projekt zu – oder löst die Zuordnung (null).</summary>
    public async Task AssignExpenseAsync(Guid expenseId, Guid? projectId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Expenses in a closed month are left unchanged, and no error is raised.
        await db.Expenses.Where(e => e.Id == expenseId && e.MonthClosingId == null)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.ProjectId, projectId), cancellationToken);

        await TouchAsync(db, projectId, cancellationToken);
    }

    /// <summary>Noch nicht zugeordnete Belege und Ausgaben, damit sie im Projekt gefunden und übernommen werden können.</summary>
    public async Task<(IReadOnlyList<DocumentListItem> Documents, IReadOnlyList<ExpenseListItem> Expenses)> UnassignedAsync(
        Guid? customerId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // The customer filter applies to documents only, and a null customerId means all
        // customers. Each list keeps the 200 newest rows by date.
        var docs = await db.Documents.AsNoTracking()
            .Where(d => d.ProjectId == null && d.Type != DocumentType.Reminder
                        && (customerId == null || d.CustomerId == customerId))
            .OrderByDescending(d => d.Date).Take(200)
            .ToListAsync(cancellationToken);

        // As in AssignExpenseAsync, expenses of a closed month are never offered.
        var expenses = await db.Expenses.AsNoTracking()
            .Where(e => e.ProjectId == null && e.MonthClosingId == null)
            .OrderByDescending(e => e.Date).Take(200)
            .ToListAsync(cancellationToken);

        var customers = await CustomerNamesAsync(db, docs.Select(d => d.CustomerId), cancellationToken);

        // The category name of the expense rows stays empty in this list.
        return (
            docs.Select(d => new DocumentListItem(d.Id, d.Type, d.Kind, d.Status, d.Number, d.Date, d.DueDate,
                d.ValidUntil, d.CustomerId is { } cid ? customers.GetValueOrDefault(cid, "") : "", d.Subject, d.GrossTotal)).ToList(),
            expenses.Select(e => new ExpenseListItem(e.Id, e.Date, e.Supplier, e.DocumentNumber, "", e.NetTotal,
                e.TaxTotal, e.Gross, e.PaidOn, e.FileName != null, e.FromEInvoice, e.MonthClosingId != null)).ToList());
    }

    /// <summary>
    /// UpdatedAt is stamped in UTC by a direct database update.
    /// </summary>
    private static async Task TouchAsync(AppDbContext db, Guid? projectId, CancellationToken cancellationToken)
    {
        if (projectId is { } id)
            await db.Projects.Where(p => p.Id == id)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.UpdatedAt, DateTime.UtcNow), cancellationToken);
    }

    /// <summary>
    /// Keeps the raw document for the detail rows next to the ProjectDocument that ProjectRules
    /// evaluates.
    /// </summary>
    private sealed record LoadedDocument(Guid? ProjectId, Document Document, ProjectDocument Info);

    /// <summary>
    /// Blank or whitespace-only text becomes null, and any other text is trimmed.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    /// <summary>
    /// The local calendar day, unlike the UTC UpdatedAt stamps.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
}
