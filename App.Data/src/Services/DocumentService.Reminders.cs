using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Payments;
using App.Core.Resources;
using App.Core.Templates;
using App.Core.Validation;

namespace App.Data.Services;

/// <summary>
/// Storage side of the documents: create, load, save and delete. Everything
/// that decides how the contents are built - the line maths, the texts, the
/// number circles - stays in App.Core; here we only translate between
/// Core objects and database rows.
/// </summary>
public sealed partial class DocumentService
{
    /// <summary>
    /// Creates a reminder for an invoice. <paramref name="dunning"/> is this
    /// tenant's reminder procedure (DunningSettingsService).
    ///
    /// The reminder collects what this step is allowed to collect: the statutory
    /// interest on the open amount - only if a base rate is on record - and the
    /// flat fee, at most once.
    /// </summary>
    public async Task<Document> CreateReminderAsync(Guid invoiceId, DunningSettings dunning, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var invoice = await db.Documents.AsNoTracking()
            .Include(d => d.Lines).Include(d => d.Deductions)
            .FirstAsync(d => d.Id == invoiceId, cancellationToken);

        // A reminder is a document of its own: unlike dunning letter and legal
        // letter, which replace one another, several reminders can be out at the
        // same time - each for its own sequence number and level. But never two
        // still open ones, or the customer gets the same form twice.
        var reminders = await db.Documents.AsNoTracking()
            .Include(d => d.Lines)
            .Where(d => d.Type == DocumentType.Reminder && d.PredecessorId == invoiceId)
            .ToListAsync(cancellationToken);
        if (reminders.Any(r => !r.IsFinalized))
            throw new DomainValidationException("Reminder", Messages.Reminder_OpenDraftExists);

        // The invoice may already be (partly) paid between the last reminder and
        // this one. The next reminder then goes out for the amount that remains,
        // at the same level it would have had.
        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.DocumentId == invoiceId)
            .ToListAsync(cancellationToken);
        var state = Core.Payments.OpenItems.StateOf(invoice, payments);

        var last = reminders.OrderByDescending(r => r.Sequence).FirstOrDefault();
        // Levels continue from the highest sequence issued so far. A null result means the
        // procedure has no further level, and the reminder is refused below.
        var level = dunning.LevelAfter(last?.Sequence);
        // A fully paid invoice, or one that cannot take payments, gets no reminder, whatever level
        // would come next.
        if (!Core.Payments.OpenItems.CanBePaid(invoice) || state.Open <= 0 || level is null)
            throw new DomainValidationException("Reminder", Messages.Reminder_NotDue);

        // Which party the statutory sums depend on - read from the snapshot the
        // parties were frozen into on issuance. Without a snapshot the type counts as private:
        // there is deliberately no business type without an explicit choice.
        var snapshot = invoice.CustomerSnapshotJson is null
            ? null
            : JsonSerializer.Deserialize<Customer>(invoice.CustomerSnapshotJson);
        var type = snapshot?.Type ?? CustomerType.Private;

        var charges = ReminderCharges.None;
        // A level below 1 carries no charges, so the reminder keeps ReminderCharges.None.
        if (level.Level >= 1)
        {
            decimal interest = 0;
            decimal interestRate = 0;
            var days = 0;

            if (dunning.ChargeInterest)
            {
                // The base rate in force on the day of the reminder; the statutory
                // rate follows from it.
                var baseRate = dunning.BaseRateOn(Today);
                // Without a base rate on record, interest, rate and days all stay zero. The
                // reminder is still created, just without interest.
                if (baseRate is not null)
                {
                    interestRate = DunningRules.InterestRate(baseRate, type);

                    // Counting starts at the earliest of these reminders or,
                    // if there's been none, at the due date plus the level's
                    // grace period.
                    var firstReminderDate = reminders
                        .Where(r => r.IsFinalized)
                        .OrderBy(d => d.Date)
                        .Select(d => (DateOnly?)d.Date)
                        .FirstOrDefault();
                    days = DunningRules.InterestDays(
                        DunningRules.DefaultSince(invoice.DueDate, type, firstReminderDate),
                        Today);
                    // Interest runs on what is still open after payments, not on the invoice
                    // total. For example, an invoice of 1,000 with 400 paid accrues interest on
                    // 600.
                    interest = DunningRules.Interest(state.Open, interestRate, days);
                }
            }

            // The flat fee needs a known customer type - and is charged only
            // once, however many letters there are.
            var feeAlreadyCharged = reminders.Any(r => r.Lines.Any(l => l.ShortText == DocumentTexts.Reminder_FlatFee));
            // The amount of 40 (§ 288 Abs. 5 BGB) is fixed here; DunningSettings holds no amount. A
            // private customer, or one without a snapshot, never pays it.
            var fee = dunning.ChargeFlatFee && type != CustomerType.Private && !feeAlreadyCharged
                ? 40m
                : 0m;

            charges = new ReminderCharges(interest, interestRate, days, fee);
        }

        // The document is built before the text is rendered, because the placeholder for the due
        // date comes from the reminder, not the invoice.
        var document = Core.Documents.DocumentFactory.CreateReminder(invoice, state, level, Today, charges, await LumpSumUnitNameAsync(db, cancellationToken));

        var company = await LoadCompanyAsync(db, cancellationToken);

        // The note uses the template the dunning procedure names, and otherwise
        // the standard reminder text. The placeholders are literally those
        // of the documents.
        var template = level.TemplateId is { } templateId
            ? await db.TextTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == templateId, cancellationToken)
            : null;
        // Sorting by IsDefault descending puts the default document template first. If there is no
        // template at all, IntroText is left as the factory set it.
        template ??= await db.TextTemplates.AsNoTracking()
            .Where(t => t.Area == TextTemplateArea.Reminder)
            .OrderByDescending(t => t.IsDefault)
            .FirstOrDefaultAsync(cancellationToken);

        if (template is not null)
        {
            // The placeholders are copied so that overriding a key leaves the shared set
            // untouched.
            var placeholders = new Dictionary<string, string>(DocumentPlaceholders.For(invoice, company, snapshot, state.Open));
            // This replaces the invoice's due date with the reminder's own due date.
            placeholders["Fälligkeit"] = document.DueDate.ToString("dd.MM.yyyy", DocumentPlaceholders.DocumentCulture);

            document.IntroText = TextTemplateRenderer.Render(template.Text, placeholders);
        }

        // The foot carries the hint that whoever has paid in the meantime can
        // ignore the reminder.
        document.ClosingText = $"{DocumentTexts.Reminder_IgnoreIfPaid}\n\n{DocumentTexts.Reminder_Regards}";

        db.Documents.Add(document);
        // Nothing is written before this point, so any rejection above leaves the database
        // unchanged.
        await db.SaveChangesAsync(cancellationToken);
        return document;
    }
}
