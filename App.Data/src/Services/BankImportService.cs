/*
 * Matches incoming bank statement transactions against open invoices and books the decisions a
 * user confirms as payments. OpenInvoicesAsync works out what is still owed on each invoice from
 * its payments. PrepareAsync gives every transaction a fingerprint that is unique within the
 * statement, flags fingerprints that already have a stored bank booking, and asks BankMatching for
 * suggestions for the remaining incoming transactions. ConfirmAsync writes one BankBooking per
 * decision and one payment per split part, all in one database transaction. The stored fingerprint
 * keeps a transaction from being offered or booked again.
 */
using System.Text.Json;
using App.Core;
using App.Core.Domain;
using App.Core.Licensing;
using App.Core.Payments;
using App.Core.Resources;
using App.Core.Validation;

using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// Importiert einen Kontoauszug (camt/CSV) und bucht einzeln bestätigte
/// Treffer als Zahlungen — deterministischer Fingerabdruck, Stapelbeleg,
/// Doppelimport-Schutz.
/// </summary>
public sealed class BankImportService(
    IDbContextFactory<AppDbContext> contextFactory,
    IFeatureGate? features = null)
{
    /// <summary>
    /// Offene Rechnungen samt Restbetrag — nur für den Vergleich, keine
    /// Tracking-Entities, keine Zähler-Raten.
    /// </summary>
    public async Task<IReadOnlyList<OpenInvoice>> OpenInvoicesAsync(
        CancellationToken cancellationToken = default)
    {
        // Each call opens its own context and disposes it on return.
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // An invoice counts only once it is finalized and neither linked to a cancelling document
        // nor set to Cancelled.
        var invoices = await db.Documents
            .AsNoTracking()
            .Where(d => d.Type == DocumentType.Invoice &&
                        d.FinalizedAt != null &&
                        d.CancelledById == null &&
                        d.Status != DocumentStatus.Cancelled)
            .ToListAsync(cancellationToken);

        // All payments are loaded and grouped by document. A lookup yields an empty sequence for
        // an invoice without payments, so StateOf never receives null.
        var payments = (await db.Payments.AsNoTracking().ToListAsync(cancellationToken))
            .ToLookup(p => p.DocumentId);

        // Invoices whose open amount is zero or negative drop out. The rest are sorted oldest date
        // first, with the number compared ordinally as a tie-breaker.
        return invoices
            .Select(i => (Invoice: i, State: OpenItems.StateOf(i, payments[i.Id])))
            .Where(x => x.State.Open > 0)
            .OrderBy(x => x.Invoice.Date)
            .ThenBy(x => x.Invoice.Number, StringComparer.Ordinal)
            .Select(x => new OpenInvoice(
                x.Invoice.Id,
                x.Invoice.Number,
                x.Invoice.Date,
                x.State.Gross,
                x.State.Open,
                CustomerName(x.Invoice),
                x.Invoice.CashDiscountDays,
                x.Invoice.CashDiscountPercent))
            .ToList();
    }

    /// <summary>
    /// Vergleicht die Umsätze mit den offenen Rechnungen: erkannte,
    /// noch unbestätigte Umsätze samt Treffervorschlag.
    /// </summary>
    public async Task<IReadOnlyList<BankImportRow>> PrepareAsync(
        IReadOnlyList<BankTransaction> transactions,
        CancellationToken cancellationToken = default)
    {
        // Fingerprints are built over the whole statement in its given order, so a repeated
        // transaction gets the same occurrence suffix on every import.
        var fingerprints = WithOccurrence(transactions);

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var keys = fingerprints.Select(f => f.Fingerprint).ToList();
        // Maps each fingerprint that already has a booking to its Assigned or Ignored status.
        var done = await db.BankBookings.AsNoTracking()
            .Where(b => keys.Contains(b.Fingerprint))
            .ToDictionaryAsync(b => b.Fingerprint, b => b.Status, cancellationToken);

        // Only transactions that are unbooked and incoming go to matching.
        var fresh = fingerprints
            .Where(f => !done.ContainsKey(f.Fingerprint) && f.Transaction.IsIncoming)
            .ToList();
        var freshTransactions = fresh.Select(f => f.Transaction).ToList();
        var open = await OpenInvoicesAsync(cancellationToken);
        // Pairing is by position: the i-th match is filed under the fingerprint at index i after a
        // stable sort by booking date. Same-day transactions therefore keep statement order.
        var matches = BankMatching.MatchAll(freshTransactions, open)
            .Zip(fresh.OrderBy(f => f.Transaction.BookingDate))
            .ToDictionary(x => x.Second.Fingerprint, x => x.First);

        // Every statement row is returned, outgoing and already-booked ones included. A row
        // without a suggestion gets an empty match with confidence None. The list is sorted newest
        // first.
        return fingerprints
            .Select(f => new BankImportRow(
                f.Transaction,
                f.Fingerprint,
                done.TryGetValue(f.Fingerprint, out var status) ? status : null,
                matches.GetValueOrDefault(f.Fingerprint) ??
                    new BankMatch(f.Transaction, [], MatchConfidence.None)))
            .OrderByDescending(r => r.Transaction.BookingDate)
            .ToList();
    }

    /// <summary>
    /// Books the decisions. When no feature gate is supplied, the call is never blocked. Any
    /// exception before the commit leaves nothing from this call stored.
    /// </summary>
    public async Task<BankImportResult> ConfirmAsync(
        IReadOnlyList<BankDecision> decisions,
        CancellationToken cancellationToken = default)
    {
        var blocked = features?.BlockedReason(ProductFeature.BankImport);
        if (blocked is not null) throw new DomainValidationException("BankBooking", blocked);

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        var payments = 0;
        var ignored = 0;
        var skipped = 0;
        var amount = 0m;

        // A decision that neither ignores nor has parts is dropped without being counted anywhere.
        foreach (var decision in decisions.Where(d => d.Ignore || d.Parts.Count > 0))
        {
            // Gleichzeitig nebenan bestätigt → still überspringen.
            if (await db.BankBookings.AnyAsync(b => b.Fingerprint == decision.Fingerprint,
                    cancellationToken))
            {
                // Counts decisions whose fingerprint was already booked, for example by a parallel
                // confirmation.
                skipped++;
                continue;
            }

            var transaction = decision.Transaction;
            var booking = new BankBooking
            {
                Fingerprint = decision.Fingerprint,
                BookingDate = transaction.BookingDate,
                Amount = transaction.Amount,
                Counterparty = Cut(transaction.Counterparty, 200),
                Purpose = Cut(transaction.Purpose, 500),
                Status = decision.Ignore ? BankBookingStatus.Ignored : BankBookingStatus.Assigned
            };
            db.BankBookings.Add(booking);
            // Erst den Beleg sichern: die Zahlung trägt seine Id.
            await db.SaveChangesAsync(cancellationToken);

            // Ignored transactions still get a booking with status Ignored, so a later
            // PrepareAsync reports them as done.
            if (decision.Ignore)
            {
                ignored++;
                continue;
            }

            // The parts must add up exactly to the transfer; cash discounts are not part of the
            // sum. A 100.00 transfer split 60.00 + 40.00 passes, while 60.00 + 39.99 throws. The
            // throw also undoes bookings already saved in this transaction.
            if (decision.Parts.Sum(p => p.Amount) != transaction.Amount)
                throw new DomainValidationException("BankDecision",
                    string.Format(Messages.Bank_SplitMismatch,
                        transaction.Counterparty, transaction.BookingDate.ToString("dd.MM.yyyy")));

            foreach (var part in decision.Parts)
            {
                // The payment service is handed this context, so each payment carries the
                // booking's Id and shares this transaction.
                await PaymentService.AddCoreAsync(db, new Payment
                {
                    DocumentId = part.Invoice.Id,
                    Date = transaction.BookingDate,
                    Amount = part.Amount,
                    CashDiscount = part.CashDiscount,
                    Method = PaymentMethod.Transfer,
                    BankBookingId = booking.Id,
                    Note = Cut((transaction.Counterparty + ": " + transaction.Purpose).Trim([' ', ':']), 500)
                }, cancellationToken);
                payments++;
                amount += part.Amount;
            }
        }

        // Commits only after every decision has been processed.
        await tx.CommitAsync(cancellationToken);
        return new BankImportResult(payments, amount, ignored, skipped);
    }

    /// <summary>
    /// Doppelte Fingerabdrücke (zwei gleiche Sammelbuchungen am selben Tag)
    /// bekommen eine Nummer — die Reihenfolge im Auszug ist stabil.
    /// </summary>
    private static List<(BankTransaction Transaction, string Fingerprint)> WithOccurrence(
        IEnumerable<BankTransaction> transactions)
    {
        // Counts how often each base fingerprint has appeared so far.
        var seen = new Dictionary<string, int>();
        return transactions.Select(t =>
        {
            var key = t.Fingerprint;
            seen[key] = seen.GetValueOrDefault(key) + 1;
            // The first occurrence keeps the base key. Later ones keep its first 60 characters
            // plus a two-digit counter, so the third identical transaction ends in "#03". This
            // requires base fingerprints of at least 60 characters.
            return (t, seen[key] == 1 ? key : $"{key[..60]}#{seen[key]:00}");
        }).ToList();
    }

    /// <summary>
    /// Keeps the first max characters.
    /// </summary>
    private static string Cut(string text, int max) =>
        text.Length <= max ? text : text[..max];

    /// <summary>
    /// Takes the name from the invoice's customer snapshot. It is empty when there is no snapshot,
    /// when deserialization gives null, or when there is no display name.
    /// </summary>
    private static string CustomerName(Document invoice) =>
        invoice.CustomerSnapshotJson is { } json
            ? JsonSerializer.Deserialize<Customer>(json)?.DisplayName ?? ""
            : "";
}
