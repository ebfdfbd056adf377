/*
 * Records and removes payments against invoices, recomputes an invoice's paid status from its
 * stored payments, and builds the open-items and dunning-proposal reports. Each public method
 * opens its own context from the factory. AddAsync and DeleteAsync also open a transaction, so the
 * payment row, the status change and the audit entry are committed together. AddCoreAsync and
 * UpdateStatusAsync take the caller's context, so code that already holds a transaction can share
 * it. DunningProposalsAsync builds on OpenItemsAsync, drops invoices that have an unfinalised
 * reminder, and asks the dunning rules for a proposal for each remaining row.
 */
using App.Core.Audit;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Payments;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace App.Data.Services;

/// <summary>Incoming payments, their audit trail, the resulting paid status and the report of open invoice items.</summary>
public sealed class PaymentService(IDbContextFactory<AppDbContext> contextFactory)
{
    /// <summary>
    /// Orders by payment date, and by creation time between payments on the same day, so the order
    /// of the list is stable.
    /// </summary>
    public async Task<IReadOnlyList<Payment>> ListAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Payments.AsNoTracking()
            .Where(p => p.DocumentId == documentId).OrderBy(p => p.Date).ThenBy(p => p.CreatedAt).ToListAsync(cancellationToken);
    }

    public async Task<PaymentState> GetStateAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // FirstAsync throws when no document matches. Unlike AddCoreAsync, this is not turned into
        // a validation error.
        var invoice = await db.Documents.AsNoTracking().FirstAsync(d => d.Id == documentId, cancellationToken);
        var payments = await db.Payments.AsNoTracking().Where(p => p.DocumentId == documentId).ToListAsync(cancellationToken);
        return OpenItems.StateOf(invoice, payments);
    }

    public async Task<PaymentState> AddAsync(Payment payment, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // AddCoreAsync saves several times. Without this transaction, a failure after the payment
        // insert would leave a payment with no updated status or audit entry. Disposing the
        // transaction without committing rolls it back.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var state = await AddCoreAsync(db, payment, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return state;
    }

    /// <summary>The single domain operation to add a payment, with its audit entry and the
    /// invoice's updated status. Callers that bring their own (SQLite) transaction share it;
    /// <see cref="AddAsync"/> wraps it in one of its own.</summary>
    internal static async Task<PaymentState> AddCoreAsync(AppDbContext db, Payment payment, CancellationToken cancellationToken)
    {
        // Loaded with tracking because UpdateStatusAsync later sets invoice.Status and saves it
        // through this same context.
        var invoice = await db.Documents.FirstOrDefaultAsync(d => d.Id == payment.DocumentId, cancellationToken);
        var errors = new List<ValidationError>();
        // A missing or unpayable invoice throws at once instead of being collected, because the
        // date check below needs invoice.Date.
        if (invoice is null || !OpenItems.CanBePaid(invoice))
        {
            throw new DomainValidationException(nameof(Payment.DocumentId), Messages.Payment_NotPayable);
        }
        // Settled is checked only when no part is negative, so a negative input yields one Amount
        // error instead of two.
        if (payment.Amount < 0m || payment.CashDiscount < 0m || payment.RetainedConstructionTax < 0m)
        {
            errors.Add(new ValidationError(nameof(Payment.Amount), Messages.Payment_Negative));
        }
        else if (payment.Settled <= 0m)
        {
            errors.Add(new ValidationError(nameof(Payment.Amount), Messages.Payment_AmountRequired));
        }
        // Compared with the local machine date: a payment dated today passes, one dated tomorrow
        // is rejected.
        if (payment.Date > DateOnly.FromDateTime(DateTime.Today))
        {
            errors.Add(new ValidationError(nameof(Payment.Date), Messages.Payment_DateInFuture));
        }
        if (payment.Date < invoice.Date)
        {
            errors.Add(new ValidationError(nameof(Payment.Date), Messages.Payment_DateBeforeInvoice));
        }
        // Amount and date problems are collected first and handed over together here.
        DomainValidationException.ThrowIfAny(errors);

        // A note made only of whitespace is stored as null; any other note is trimmed.
        payment.Note = string.IsNullOrWhiteSpace(payment.Note) ? null : payment.Note.Trim();
        db.Payments.Add(payment);
        // Saved before the status update because UpdateStatusAsync reads payments with a
        // no-tracking query, which would not see an added but unsaved row.
        await db.SaveChangesAsync(cancellationToken);

        var state = await UpdateStatusAsync(db, invoice, cancellationToken);
        // Amounts use the invariant culture, so 1234.5 is written as "1234.50". The cash discount
        // and the retained tax are appended only when above zero, and a marker is added when the
        // payment came from a bank booking.
        await AuditLog.AppendAsync(db, AuditActions.PaymentRecorded, nameof(Payment), payment.Id,
            $"Zahlung {payment.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} zu {invoice.Number} " +
            $"vom {payment.Date:dd.MM.yyyy}" +
            (payment.CashDiscount > 0m ? $", Skonto {payment.CashDiscount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}" : "") +
            (payment.RetainedConstructionTax > 0m ? $", Bauabzugsteuer {payment.RetainedConstructionTax.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}" : "") +
            (payment.BankBookingId is not null ? " (Kontoauszug)" : ""), cancellationToken);
        // Persists whatever the audit append left pending in the context.
        await db.SaveChangesAsync(cancellationToken);
        return state;
    }

    public async Task<PaymentState> DeleteAsync(Guid paymentId, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        // Either lookup throws when the row is missing; the transaction is then disposed
        // uncommitted.
        var payment = await db.Payments.FirstAsync(p => p.Id == paymentId, cancellationToken);
        var invoice = await db.Documents.FirstAsync(d => d.Id == payment.DocumentId, cancellationToken);
        db.Payments.Remove(payment);
        // The removal is saved first, so the AnyAsync check below no longer counts the deleted
        // payment as holding the booking.
        await db.SaveChangesAsync(cancellationToken);

        // a bank booking that no longer backs any payment is removed along with it;
        // bookings still referenced by other payments are kept
        var bookingId = payment.BankBookingId;
        if (bookingId is not null)
        {
            var holds = await db.Payments.AnyAsync(p => p.BankBookingId == bookingId, cancellationToken);
            if (!holds)
            {
                // ExecuteDeleteAsync runs straight against the database, bypassing the change
                // tracker, but still inside this transaction.
                await db.BankBookings.Where(b => b.Id == bookingId).ExecuteDeleteAsync(cancellationToken);
            }
        }

        // The status is recomputed from the payments that remain.
        var state = await UpdateStatusAsync(db, invoice, cancellationToken);
        // The text uses the values of the deleted payment, which are still held in memory.
        await AuditLog.AppendAsync(db, AuditActions.PaymentRemoved, nameof(Payment), payment.Id,
            $"Zahlung {payment.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} zu {invoice.Number} " +
            $"vom {payment.Date:dd.MM.yyyy} gelöscht", cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return state;
    }

    /// <summary>The report of outstanding items. With <paramref name="includeSettled"/>,
    /// the settled invoices join them.</summary>
    public async Task<IReadOnlyList<OpenItemRow>> OpenItemsAsync(bool includeSettled = false, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Keeps finalised invoices and excludes those cancelled either by a link or by status.
        var invoices = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocumentType.Invoice && d.FinalizedAt != null
                && d.CancelledById == null && d.Status != DocumentStatus.Cancelled)
            .ToListAsync(cancellationToken);
        // Loads all payments and groups them in memory. The lookup gives an empty sequence for an
        // invoice with no payments, so StateOf never receives null.
        var payments = (await db.Payments.AsNoTracking().ToListAsync(cancellationToken))
            .ToLookup(p => p.DocumentId);
        // the most recent dunning per invoice, for the dunning interval
        var finalizedDunnings = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocumentType.Reminder && d.FinalizedAt != null)
            .Select(d => new { d.PredecessorId, d.Sequence, d.Date })
            .ToListAsync(cancellationToken);
        // Reminders without a predecessor are grouped under null and match no invoice.
        var lastDunnings = finalizedDunnings.ToLookup(r => r.PredecessorId);
        var rows = new List<OpenItemRow>();
        foreach (var invoice in invoices)
        {
            var state = OpenItems.StateOf(invoice, payments[invoice.Id]);
            // Invoices with nothing open, including overpaid ones with Open below zero, are
            // skipped unless includeSettled is set.
            if (!includeSettled && state.Open <= 0m)
            {
                continue;
            }
            // The highest Sequence counts as the latest level. When an invoice has no reminder,
            // both the level and the date are passed as null.
            var lastDunning = lastDunnings[invoice.Id].OrderByDescending(r => r.Sequence).FirstOrDefault();
            rows.Add(new OpenItemRow(invoice, CustomerName(invoice), state, lastDunning?.Sequence, lastDunning?.Date));
        }
        // Invoice numbers are compared ordinally, so "R-10" sorts before "R-9" because '1'
        // precedes '9'.
        return rows.OrderBy(r => r.State.DueDate).ThenBy(r => r.Invoice.Number, StringComparer.Ordinal).ToList();
    }

    /// <summary>Open invoices with the dunning level that is due now. Invoices that have
    /// a dunning as an open draft are left out: otherwise the next-higher level would be
    /// proposed over and over again until that draft is finalised.</summary>
    public async Task<IReadOnlyList<(OpenItemRow Row, DunningProposal Proposal)>> DunningProposalsAsync(
        App.Core.Dunning.DunningSettings settings, DateOnly today, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var openDrafts = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocumentType.Reminder && d.FinalizedAt == null)
            .Select(d => d.PredecessorId)
            .ToListAsync(cancellationToken);
        var result = new List<(OpenItemRow, DunningProposal)>();
        // Passes false, so settled invoices never reach the proposal step. OpenItemsAsync opens a
        // second context of its own.
        foreach (var row in await OpenItemsAsync(false, cancellationToken))
        {
            if (openDrafts.Contains(row.Invoice.Id))
            {
                continue;
            }
            // A null proposal means no level is due on the given day, and the row is dropped.
            var proposal = App.Core.Dunning.DunningRules.Propose(row.Invoice, row.State, settings,
                row.LastReminderLevel, row.LastReminderDate, today);
            if (proposal is not null)
            {
                result.Add((row, proposal));
            }
        }
        return result;
    }

    internal static async Task<PaymentState> UpdateStatusAsync(
        AppDbContext db, Document invoice, CancellationToken cancellationToken)
    {
        // Reads payments from the database, so the caller must have saved any added or removed
        // payment before calling.
        var payments = await db.Payments.AsNoTracking().Where(p => p.DocumentId == invoice.Id).ToListAsync(cancellationToken);
        var state = OpenItems.StateOf(invoice, payments);
        // The invoice must be tracked by db for the save below to write the new status.
        invoice.Status = OpenItems.StatusAfterPayments(invoice, state);
        await db.SaveChangesAsync(cancellationToken);
        return state;
    }

    private static string CustomerName(Document invoice)
    {
        if (invoice.CustomerSnapshotJson is null)
        {
            return "";
        }
        // Returns an empty string when the snapshot deserialises to null or has no display name.
        return JsonSerializer.Deserialize<Customer>(invoice.CustomerSnapshotJson)?.DisplayName ?? "";
    }
}
