using App.Core.Documents;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Text.Json;

namespace App.Data.Services;

/// <summary>
/// A recurring invoice joined with its template's number and customer name, for the list screen.
/// </summary>
public sealed record RecurringInvoiceRow(
    RecurringInvoice Recurring,
    string TemplateNumber,
    string CustomerName,
    decimal GrossTotal);

/// <summary>
/// Manages recurring invoices: the templates manual debit notes get copied from on a schedule.
/// </summary>
/// <remarks>
/// The scheduling itself lives in <see cref="RecurringInvoice.IsDue"/> and
/// <see cref="DocumentFactory.CreateRecurringDraft"/>; this class only persists what that logic
/// produces. <see cref="CreateDueDraftsAsync"/> is the one method with a write transaction, settling
/// every overdue recurrence at once.
/// </remarks>
public sealed class RecurringInvoiceService
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public RecurringInvoiceService(IDbContextFactory<AppDbContext> contextFactory)
        => _contextFactory = contextFactory;

    /// <summary>
    /// Every recurring invoice with its template's number and customer, soonest-due first, for the
    /// management list.
    /// </summary>
    public async Task<IReadOnlyList<RecurringInvoiceRow>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // EF can't project the row in one query — the customer name lives in a JSON snapshot column —
        // so the link is joined by hand and deserialised below.
        var rows = await db.RecurringInvoices.AsNoTracking()
            .Join(db.Documents.AsNoTracking(), r => r.TemplateDocumentId, d => d.Id,
                (r, d) => new { r, d.Number, d.CustomerSnapshotJson, d.GrossTotal })
            .ToListAsync(cancellationToken);

        // A missing snapshot, or one that deserialises to null, shows as an empty customer name
        // rather than failing the list.
        var result = rows.Select(x => new RecurringInvoiceRow(
            x.r,
            x.Number,
            x.CustomerSnapshotJson is null
                ? ""
                : JsonSerializer.Deserialize<Customer>(x.CustomerSnapshotJson)?.DisplayName ?? "",
            x.GrossTotal));

        // Sorting happens in memory, after the rows are materialised.
        return result.OrderBy(x => x.Recurring.NextDate).ToList();
    }

    public async Task SaveAsync(RecurringInvoice recurring, CancellationToken cancellationToken = default)
    {
        // Trimming before the length check means a name made only of whitespace counts as missing.
        recurring.Name = recurring.Name?.Trim() ?? "";

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var template = await db.Documents.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == recurring.TemplateDocumentId, cancellationToken);

        var errors = new List<ValidationError>();

        // A recurrence copies lines wholesale, which is only sensible when the template bills a fixed
        // amount — only the plain billing kinds qualify.
        if (template is not { Type: DocumentType.Invoice, IsFinalized: true }
            or { Kind: not (InvoiceKind.Standard or InvoiceKind.Flat) })
        {
            errors.Add(new ValidationError(nameof(RecurringInvoice.TemplateDocumentId), Messages.Recurring_TemplateInvalid));
        }
        if (recurring.Name.Length == 0)
            errors.Add(new ValidationError(nameof(RecurringInvoice.Name), Messages.Recurring_NameMissing));
        // All collected errors are thrown together, before anything is written.
        DomainValidationException.ThrowIfAny(errors);

        // Update on an entity that isn't stored yet would mark it Modified, and the save would
        // then touch no row. Checking the key first chooses between an insert and an update.
        var exists = await db.RecurringInvoices.AnyAsync(r => r.Id == recurring.Id, cancellationToken);
        if (exists)
            db.RecurringInvoices.Update(recurring);
        else
            db.RecurringInvoices.Add(recurring);

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Removes a recurring invoice permanently — documents already created from it are left as they are.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // This deletes straight in the database without tracking or SaveChanges. An unknown id
        // deletes nothing and raises no error.
        await db.RecurringInvoices.Where(r => r.Id == id).ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>How many active recurring invoices are due on <paramref name="today"/>.</summary>
    public async Task<int> CountDueAsync(DateOnly today, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // This uses the same filter as the due query in CreateDueDraftsAsync, so the count matches
        // the recurring invoices that method would pick up.
        return await db.RecurringInvoices
            .CountAsync(r => r.IsActive && r.NextDate <= today, cancellationToken);
    }

    /// <summary>
    /// Copies every due recurring invoice into draft debit notes, persisting the drafts and the
    /// advanced <see cref="RecurringInvoice.NextDate"/> values together.
    /// </summary>
    /// <remarks>
    /// A year skipped on purpose would otherwise need one click per missed period, so each recurring
    /// invoice is advanced until it is no longer due. The drafts are returned rather than only saved,
    /// so the caller can go on working with them.
    /// </remarks>
    public async Task<IReadOnlyList<Document>> CreateDueDraftsAsync(
        DateOnly today,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // One transaction for the whole batch: every draft is saved together with its advanced
        // NextDate, so a crash mid-batch cannot leave a recurring invoice advanced with no draft to
        // show for it — or a draft not yet recorded as done.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        var created = new List<Document>();

        // Each template is loaded untracked with its lines, one recurrence at a time, so two
        // recurring invoices sharing a template never share one tracked Document instance.
        var due = await db.RecurringInvoices.Where(r => r.IsActive && r.NextDate <= today)
            .ToListAsync(cancellationToken);

        foreach (var recurring in due)
        {
            var template = await db.Documents.AsNoTracking()
                .Include(d => d.Lines)
                .FirstAsync(d => d.Id == recurring.TemplateDocumentId, cancellationToken);

            // Each pass adds one draft and moves NextDate on by Interval months, so every missed
            // period gets its own draft. AddMonths clamps to the month's end: 31 Jan plus one
            // month is 28 or 29 Feb, and the following periods stay on that day.
            while (recurring.IsDue(today))
            {
                var draft = DocumentFactory.CreateRecurringDraft(template, recurring, today);
                db.Documents.Add(draft);
                created.Add(draft);

                // Month-based rather than a day count, so a monthly invoice stays due on the same
                // day of the month instead of drifting a few days per period.
                recurring.NextDate = recurring.NextDate.AddMonths((int)recurring.Interval);
            }

            // This is stamped once per recurring invoice, not once per draft, and in UTC.
            recurring.LastCreatedAt = DateTime.UtcNow;
        }

        // One save for the whole batch, so drafts and advanced NextDate values reach the database
        // together. If the method throws or is cancelled before the commit, disposing the
        // transaction rolls everything back.
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);

        // This list is empty when nothing is due; the transaction still commits with no changes.
        return created;
    }
}
