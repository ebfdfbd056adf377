/*
 * Builds the data and pre-checks for a monthly closing, records a transmitted closing, and serves
 * the DATEV settings, the year overview and the data export for the tax audit. PrepareAsync loads
 * all closings, finalized invoices and cancellations, expenses, categories and payments. It
 * selects the month's items and returns them as MonthData with a list of checks.
 * MarkTransmittedAsync later stores the invoice and expense ids of such a MonthData together with
 * the package hash, which makes those items count as included for every later preparation. Each
 * public method opens and disposes its own context from the factory. Customer data always comes
 * from the JSON snapshot stored on each document.
 */
using App.Core.Audit;
using App.Core.Bookkeeping;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Payments;
using App.Core.Settings;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// Monatsabschluss: Vorbereitung mit Vorprüfungen, DATEV-Einstellungen, die protokollierte
/// Übermittlung sowie Jahresübersicht und Datenexport für die Betriebsprüfung.
/// </summary>
public sealed class MonthClosingService
{
    /// <summary>
    /// Holds a context factory rather than a context, so every method works on a short-lived
    /// context of its own.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _contextFactory;
    private readonly ISettingsStore _settings;
    private readonly DocumentService _documents;
    private readonly ExpenseService _expenses;

    public MonthClosingService(IDbContextFactory<AppDbContext> contextFactory, ISettingsStore settings,
        DocumentService documents, ExpenseService expenses)
    {
        _contextFactory = contextFactory;
        _settings = settings;
        _documents = documents;
        _expenses = expenses;
    }

    /// <summary>Alle Monatsabschlüsse, neueste zuerst.</summary>
    public async Task<IReadOnlyList<MonthClosing>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Sorting happens in memory after loading every row. A month can have several closings,
        // and TransmittedAt puts the latest of them first.
        List<MonthClosing> all = await db.MonthClosings.AsNoTracking().ToListAsync(cancellationToken);
        return all.OrderByDescending(c => c.Year).ThenByDescending(c => c.Month)
            .ThenByDescending(c => c.TransmittedAt).ToList();
    }

    /// <summary>Jahresübersicht: finalisierte Rechnungen und Belege des Jahres.</summary>
    public async Task<YearReport> YearReportAsync(int year, CancellationToken cancellationToken = default)
    {
        // Both bounds are inclusive DateOnly values, so invoices dated on the last day of December
        // are still counted.
        DateOnly first = new(year, 1, 1);
        DateOnly last = new(year, 12, 31);
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Only finalized invoices and cancellations are read; drafts and other document types
        // never reach the year report.
        List<Document> invoices = await db.Documents.AsNoTracking()
            .Where(d => (d.Type == DocumentType.Invoice || d.Type == DocumentType.Cancellation) && d.FinalizedAt != null
                && d.Date >= first && d.Date <= last)
            .ToListAsync(cancellationToken);
        // Expenses are taken by date alone, whether or not they are already part of a closing.
        List<Expense> expenses = await db.Expenses.AsNoTracking().Where(e => e.Date >= first && e.Date <= last)
            .ToListAsync(cancellationToken);
        return YearReport.Create(year, invoices.Select(d => (d, Customer(d))), expenses);
    }

    /// <summary>
    /// When nothing is stored yet, a freshly constructed DatevSettings is returned as the default.
    /// </summary>
    public Task<DatevSettings> GetDatevSettingsAsync(CancellationToken cancellationToken = default)
        => _settings.GetAsync(SettingKeys.Datev, new DatevSettings(), cancellationToken);

    /// <summary>Speichert die DATEV-Einstellungen nach Prüfung der Kontonummern und Steuerschlüssel; Änderungen werden protokolliert.</summary>
    public async Task SaveDatevSettingsAsync(DatevSettings value, CancellationToken cancellationToken = default)
    {
        List<ValidationError> errors = new();
        // Checks the two collective accounts plus the eight accounts of both the SKR03 and the
        // SKR04 sets. Blank entries count as unset and are skipped; any other entry is invalid
        // when BookingBuilder.Normalize returns null for it. Every invalid account becomes its own
        // error, so all of them are reported together.
        foreach (string account in new[] { value.CollectiveDebtorAccount, value.CollectiveCreditorAccount }
                     .Concat((new[] { value.Skr03, value.Skr04 }).SelectMany(a => new[]
                     {
                         a.Standard19, a.Standard7, a.Standard0, a.Kleinunternehmer, a.ReverseCharge, a.TaxFree,
                         a.Bank, a.Cash
                     })).Where(a => !string.IsNullOrWhiteSpace(a) && BookingBuilder.Normalize(a) is null))
        {
            errors.Add(new ValidationError(nameof(DatevSettings),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    App.Core.Resources.Messages.Category_AccountInvalid, account)));
        }
        // DATEV-Steuerschlüssel (BU-Schlüssel): bis zu vier Stellen, reiner Ziffernwert.
        foreach (string key in new[] { value.TaxKeyInput19, value.TaxKeyInput7 }
                     .Where(k => !string.IsNullOrWhiteSpace(k)
                         && (k.Trim().Length > 4 || !k.Trim().All(char.IsAsciiDigit))))
        {
            // The value is trimmed before both tests. For example, " 9 " passes, "12345" fails on
            // length, and "12a" fails on the digit test.
            errors.Add(new ValidationError(nameof(DatevSettings),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    App.Core.Resources.Messages.Datev_TaxKeyInvalid, key)));
        }
        // Throws before anything is read or written, so invalid settings never reach the store or
        // the audit log.
        DomainValidationException.ThrowIfAny(errors);
        // Reads the previous value before SetAsync overwrites it, because the comparison below
        // needs the old state.
        DatevSettings old = await GetDatevSettingsAsync(cancellationToken);
        await _settings.SetAsync(SettingKeys.Datev, value, cancellationToken);
        // The audit entry is written only when the values compare unequal. It holds the complete
        // new settings as JSON, not a diff. It is saved in a separate context after the settings
        // themselves, so a failing audit save leaves the new settings stored.
        if (old != value)
        {
            await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
            await AuditLog.AppendAsync(db, AuditActions.DatevSettingsChanged, "Settings", null,
                "DATEV-Einstellungen geändert: " + System.Text.Json.JsonSerializer.Serialize(value), cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>Vormonat, an dessen Abschluss erinnert werden soll — null, solange der Erinnerungstag nicht erreicht ist, der Vormonat schon übermittelt wurde oder keine Vorgänge enthält.</summary>
    public async Task<DateOnly?> ReminderDueAsync(DateOnly today, int reminderDay, CancellationToken cancellationToken = default)
    {
        // Clamping keeps the day valid in every month. A reminder day of 31 becomes 28, so the
        // reminder also appears at the end of February; 0 becomes 1, so the reminder is due from
        // the first of the month.
        if (today.Day < Math.Clamp(reminderDay, 1, 28))
        {
            return null;
        }
        // Starts at the first of the current month before stepping back, so in January this yields
        // December of the previous year.
        DateOnly previous = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Any closing of the previous month suppresses the reminder, however many items were added
        // after it.
        if (await db.MonthClosings.AnyAsync(c => c.Year == previous.Year && c.Month == previous.Month, cancellationToken))
        {
            return null;
        }
        DateOnly last = previous.AddMonths(1).AddDays(-1);
        // Here drafts also count as activity, because FinalizedAt is not filtered. The expense
        // query only runs when no document matched.
        bool hasAnything = await db.Documents.AnyAsync(d => (d.Type == DocumentType.Invoice || d.Type == DocumentType.Cancellation)
            && d.Date >= previous && d.Date <= last, cancellationToken)
            || await db.Expenses.AnyAsync(e => e.Date >= previous && e.Date <= last, cancellationToken);
        return hasAnything ? previous : null;
    }

    /// <summary>
    /// Bereitet den Monatsabschluss vor: ermittelt die Monatsdaten und führt die Vorprüfungen aus
    /// (Entwürfe, Belege ohne Datei, Integrität, Stammdaten, Buchungen).
    /// </summary>
    public async Task<ClosingPreparation> PrepareAsync(int year, int month, CancellationToken cancellationToken = default)
    {
        DateOnly first = new(year, month, 1);
        DateOnly last = first.AddMonths(1).AddDays(-1);
        // Taken from the local clock; it is used only for the warning about a month that has not
        // ended yet.
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        DatevSettings settings = await _settings.GetAsync(SettingKeys.Datev, new DatevSettings(), cancellationToken);
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // A missing company profile becomes an empty one. That empty profile then triggers the
        // warnings about the advisor email and the DATEV header data.
        CompanyProfile company = await db.CompanyProfiles.AsNoTracking().FirstOrDefaultAsync(cancellationToken)
            ?? new CompanyProfile();
        // All closings are loaded once and serve three purposes: the closings of this month, the
        // ids already included anywhere, and the set of transmitted months.
        List<MonthClosing> allClosings = await db.MonthClosings.AsNoTracking().ToListAsync(cancellationToken);
        List<MonthClosing> closings = allClosings
            .Where(c => c.Year == year && c.Month == month).OrderByDescending(c => c.TransmittedAt).ToList();
        HashSet<Guid> includedDocuments = allClosings.SelectMany(c => c.DocumentIds).ToHashSet();
        HashSet<Guid> includedExpenses = allClosings.SelectMany(c => c.ExpenseIds).ToHashSet();
        HashSet<(int, int)> transmittedMonths = allClosings.Select(c => (c.Year, c.Month)).ToHashSet();

        // Vorgänge, die nachträglich in einem bereits übermittelten Monat erfasst oder finalisiert
        // wurden, gehen verspätet in den nächsten Abschluss ein — sonst verschwänden sie stumm.
        List<Document> allInvoices = await db.Documents.AsNoTracking()
            .Include(d => d.Lines)
            .Include(d => d.Deductions)
            .Where(d => (d.Type == DocumentType.Invoice || d.Type == DocumentType.Cancellation) && d.FinalizedAt != null)
            .ToListAsync(cancellationToken);
        List<Expense> allExpenses = await db.Expenses.AsNoTracking().ToListAsync(cancellationToken);
        Dictionary<Guid, ExpenseCategory> categories = await db.ExpenseCategories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, cancellationToken);
        // An item counts as late (IsLate) when it is dated before this month and its own month
        // already has a closing. Example: while preparing March, a January invoice finalized
        // afterwards is picked up if January was transmitted. If January was not transmitted, the
        // invoice waits for January's own closing.
        bool InMonth(DateOnly date) => date >= first && date <= last;
        bool Inherited(DateOnly date) => date < first && transmittedMonths.Contains((date.Year, date.Month));
        ExpenseCategory? Category(Expense e) => e.CategoryId is Guid id ? categories.GetValueOrDefault(id) : null;
        List<MonthInvoice> invoices;
        List<MonthExpense> expenses;
        // For a month that is already closed, its content is rebuilt from the stored id lists
        // instead of being selected again. Ids whose items are no longer finalized invoices or
        // cancellations, or that no longer exist, drop out silently.
        if (closings.Count > 0)
        {
            HashSet<Guid> documentIds = closings.SelectMany(c => c.DocumentIds).ToHashSet();
            HashSet<Guid> expenseIds = closings.SelectMany(c => c.ExpenseIds).ToHashSet();
            invoices = allInvoices.Where(d => documentIds.Contains(d.Id))
                .Select(d => new MonthInvoice(d, Customer(d), !InMonth(d.Date))).ToList();
            expenses = allExpenses.Where(e => expenseIds.Contains(e.Id))
                .Select(e => new MonthExpense(e, Category(e), !InMonth(e.Date))).ToList();
        }
        else
        {
            // For a new closing, anything already listed in any closing is excluded, so one item
            // never goes into two closings.
            invoices = allInvoices.Where(d => !includedDocuments.Contains(d.Id) && (InMonth(d.Date) || Inherited(d.Date)))
                .Select(d => new MonthInvoice(d, Customer(d), !InMonth(d.Date))).ToList();
            expenses = allExpenses.Where(e => !includedExpenses.Contains(e.Id) && (InMonth(e.Date) || Inherited(e.Date)))
                .Select(e => new MonthExpense(e, Category(e), !InMonth(e.Date))).ToList();
        }

        List<MonthPayment> payments = new();
        // Payments are always loaded, because the open-items list below needs them even when
        // payments are not exported.
        List<Payment> allPayments = await db.Payments.AsNoTracking().ToListAsync(cancellationToken);
        if (settings.ExportPayments)
        {
            Dictionary<Guid, Document> byId = allInvoices.ToDictionary(d => d.Id);
            // Only payments dated within the month, and only those belonging to a finalized
            // invoice or cancellation, are exported.
            payments = allPayments.Where(p => InMonth(p.Date) && byId.ContainsKey(p.DocumentId))
                .Select(p => new MonthPayment(p, byId[p.DocumentId], Customer(byId[p.DocumentId]))).ToList();
        }

        // Open items are computed as of the last day of the month, over all finalized documents
        // and not just the month's items.
        MonthData data = new(year, month, company, invoices, expenses, payments,
            OpenItemsAt(allInvoices, allPayments, last));
        List<ClosingCheck> checks = new();
        // Warns while the month has not fully passed; the last day itself still counts as a future
        // month.
        if (last >= today)
        {
            checks.Add(new ClosingCheck(CheckLevel.Warning, App.Core.Resources.Messages.Closing_FutureMonth));
        }
        // The closings are ordered newest first, so this is the most recent transmission of the
        // month.
        MonthClosing? existing = closings.FirstOrDefault();
        if (existing != null)
        {
            checks.Add(new ClosingCheck(CheckLevel.Warning,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    App.Core.Resources.Messages.Closing_AlreadyTransmitted,
                    existing.TransmittedAt.ToLocalTime().ToString("dd.MM.yyyy", MonthSummary.Culture),
                    existing.Recipient)));
        }
        else
        {
            // Ein Vormonat mit Vorgängen, der noch nicht übermittelt wurde, wird gemeldet.
            DateOnly previous = first.AddMonths(-1);
            // Looks at every finalized document and expense dated in the previous month, even
            // those already included elsewhere as late items. The warning only appears when that
            // month has no closing at all.
            bool openPrevious = allInvoices.Any(d => d.Date.Year == previous.Year && d.Date.Month == previous.Month)
                || allExpenses.Any(e => e.Date.Year == previous.Year && e.Date.Month == previous.Month);
            if (openPrevious && !transmittedMonths.Contains((previous.Year, previous.Month)))
            {
                checks.Add(new ClosingCheck(CheckLevel.Warning,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        App.Core.Resources.Messages.Closing_PreviousOpen,
                        previous.ToString("MMMM yyyy", MonthSummary.Culture))));
            }
        }

        // Counts draft invoices dated in the month straight from the database, because the month
        // data holds only finalized documents.
        int drafts = await db.Documents.AsNoTracking().CountAsync(d =>
            d.Type == DocumentType.Invoice && d.FinalizedAt == null
            && d.Date >= first && d.Date <= last, cancellationToken);
        if (drafts > 0)
        {
            checks.Add(new ClosingCheck(CheckLevel.Warning,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    App.Core.Resources.Messages.Closing_Drafts, drafts), CheckAction.ShowDrafts));
        }
        int noFile = data.Expenses.Count(e => e.Expense.FileName is null);
        if (noFile > 0)
        {
            checks.Add(new ClosingCheck(CheckLevel.Warning,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    App.Core.Resources.Messages.Closing_ExpensesWithoutFile, noFile), CheckAction.ShowExpenses));
        }
        // Integrity failures are blocking. When everything passes, a single Ok entry is added
        // instead.
        checks.AddRange(await IntegrityChecksAsync(data, cancellationToken));
        if (string.IsNullOrWhiteSpace(company.TaxAdvisorEmail))
        {
            checks.Add(new ClosingCheck(CheckLevel.Warning, App.Core.Resources.Messages.Closing_AdvisorEmailMissing, CheckAction.AdvisorSettings));
        }
        // Ohne gültige DATEV-Kopfdaten wird nur gewarnt; die Buchungen werden erst mit
        // gültigen Kopfdaten geprüft.
        if (!DatevHeaderValues.IsValid(company))
        {
            checks.Add(new ClosingCheck(CheckLevel.Warning, App.Core.Resources.Messages.Closing_DatevNumbersMissing,
                CheckAction.AdvisorSettings));
        }
        else
        {
            // Bookings are only built when the DATEV header data is valid, and every problem they
            // report blocks the closing.
            foreach (BookingProblem problem in MonthBookings.Build(data, settings).Problems)
            {
                checks.Add(new ClosingCheck(CheckLevel.Blocking, problem.Message, problem.Action));
            }
        }
        int late = data.Invoices.Count(i => i.IsLate) + data.Expenses.Count(e => e.IsLate);
        // The count of late items is only shown for a new closing; a reproduced closing marks late
        // items but adds no note.
        if (late > 0 && closings.Count == 0)
        {
            checks.Add(new ClosingCheck(CheckLevel.Ok, string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                App.Core.Resources.Messages.Closing_LateItems, late)));
        }
        // An empty month is only a warning, so it can still be transmitted.
        checks.Add(data.Invoices.Count + data.Expenses.Count == 0
            ? new ClosingCheck(CheckLevel.Warning, App.Core.Resources.Messages.Closing_Empty)
            : new ClosingCheck(CheckLevel.Ok, string.Format(System.Globalization.CultureInfo.CurrentCulture,
                App.Core.Resources.Messages.Closing_Summary, data.Invoices.Count, data.Expenses.Count)));

        // Sorts by the numeric value of CheckLevel, highest first. The sort is stable, so checks
        // of the same level keep the order in which they were added.
        return new ClosingPreparation(data, settings,
            checks.OrderByDescending(c => c.Level).ToList(), closings.FirstOrDefault());
    }

    /// <summary>Vermerkt die Übermittlung des Monats mit Paket-Hash und ordnet die Belege dem Abschluss zu.</summary>
    public async Task<MonthClosing> MarkTransmittedAsync(MonthData data, string packageFile, string recipient,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Both saves run in one transaction, so the closing and the expense links are stored
        // together or not at all.
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx = await db.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // TransmittedAt is stored in UTC; PrepareAsync converts it to local time for display.
            // The hash covers the whole package file, which is read fully into memory.
            MonthClosing closing = new()
            {
                Year = data.Year,
                Month = data.Month,
                TransmittedAt = DateTime.UtcNow,
                Recipient = recipient,
                PackageFileName = Path.GetFileName(packageFile),
                PackageSha256 = DocumentHash.ComputeFile(await File.ReadAllBytesAsync(packageFile, cancellationToken)),
                DocumentIds = data.Invoices.Select(i => i.Document.Id).ToList(),
                ExpenseIds = data.Expenses.Select(e => e.Expense.Id).ToList()
            };
            db.MonthClosings.Add(closing);
            // Saves the closing before the expense updates below refer to closing.Id.
            await db.SaveChangesAsync(cancellationToken);

            List<Guid> ids = closing.ExpenseIds;
            // Only expenses without a closing get linked, so a repeated transmission keeps their
            // first link. Invoices are tied to the closing only through the DocumentIds list.
            foreach (Expense e in await db.Expenses.Where(e => ids.Contains(e.Id) && e.MonthClosingId == null)
                .ToListAsync(cancellationToken))
            {
                e.MonthClosingId = closing.Id;
            }
            await AuditLog.AppendAsync(db, AuditActions.MonthTransmitted, "MonthClosing", closing.Id,
                $"Monat {data.Period} übermittelt an {recipient}: {closing.DocumentIds.Count} Rechnungen, {closing.ExpenseIds.Count} Belege, Paket {closing.PackageSha256[..12]}", cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            // If anything before this throws, the transaction is disposed without a commit and its
            // changes are discarded.
            await tx.CommitAsync(cancellationToken);
            return closing;
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>Rechnungs-, Beleg- und Zahlungsdaten des Zeitraums für die Betriebsprüfung.</summary>
    public async Task<AuditExportData> AuditExportAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        CompanyProfile? company = await db.CompanyProfiles.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        // All finalized documents are loaded without a date filter, so payments within the period
        // can still find invoices dated earlier.
        List<Document> finalized = await db.Documents.AsNoTracking()
            .Include(d => d.Lines).Include(d => d.Deductions)
            .Where(d => (d.Type == DocumentType.Invoice || d.Type == DocumentType.Cancellation) && d.FinalizedAt != null)
            .ToListAsync(cancellationToken);
        Dictionary<Guid, ExpenseCategory> categories = await db.ExpenseCategories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, cancellationToken);
        List<Expense> expenses = await db.Expenses.AsNoTracking().Where(e => e.Date >= from && e.Date <= to)
            .ToListAsync(cancellationToken);
        List<Payment> payments = await db.Payments.AsNoTracking().Where(p => p.Date >= from && p.Date <= to)
            .ToListAsync(cancellationToken);
        Dictionary<Guid, Document> byId = finalized.ToDictionary(d => d.Id);
        // IsLate is always false here, because the export covers a free date range rather than a
        // closing month.
        return new AuditExportData(from, to, company ?? new CompanyProfile(),
            finalized.Where(d => d.Date >= from && d.Date <= to)
                .Select(d => new MonthInvoice(d, Customer(d), false)).ToList(),
            expenses.Select(e => new MonthExpense(e,
                e.CategoryId is Guid id ? categories.GetValueOrDefault(id) : null, false)).ToList(),
            payments.Where(p => byId.ContainsKey(p.DocumentId)).Select(p => new MonthPayment(p, byId[p.DocumentId],
                Customer(byId[p.DocumentId]))).ToList(),
            finalized.Where(d => d.Number != null).ToDictionary(d => d.Id, d => d.Number!));
    }

    /// <summary>
    /// Writes only the audit entry; the exported files are not touched here. The entry uses the
    /// invariant culture, so its dates keep the dd.MM.yyyy pattern regardless of the UI language.
    /// </summary>
    public async Task LogAuditExportAsync(AuditExportData data, string folder, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await AuditLog.AppendAsync(db, AuditActions.DataExported, "AuditExport", null,
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Datenexport für die Betriebsprüfung {0:dd.MM.yyyy}–{1:dd.MM.yyyy}: {2} Rechnungen, {3} Belege, {4} Zahlungen nach {5}",
                data.From, data.To, data.Invoices.Count, data.Expenses.Count, data.Payments.Count, folder), cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Integritätsprüfungen: Rechnungen, Belegdateien und die Kette des Prüfprotokolls.
    /// </summary>
    private async Task<IReadOnlyList<ClosingCheck>> IntegrityChecksAsync(MonthData data, CancellationToken cancellationToken)
    {
        List<ClosingCheck> checks = new();
        foreach (MonthInvoice invoice in data.Invoices)
        {
            // Each invoice is verified separately, and each failure adds its own blocking check
            // naming the document number.
            if (!await _documents.VerifyIntegrityAsync(invoice.Document.Id, cancellationToken))
            {
                checks.Add(new ClosingCheck(CheckLevel.Blocking,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        App.Core.Resources.Messages.Closing_IntegrityDocument, invoice.Document.Number)));
            }
        }
        foreach (MonthExpense expense in data.Expenses)
        {
            if (!await _expenses.VerifyFileAsync(expense.Expense, cancellationToken))
            {
                checks.Add(new ClosingCheck(CheckLevel.Blocking,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        App.Core.Resources.Messages.Closing_IntegrityExpense,
                        (expense.Expense.Supplier + " " + expense.Expense.DocumentNumber).Trim())));
            }
        }
        // A non-null result is the position where the audit chain breaks, and it goes into the
        // message. Null means the chain is intact.
        if (await AuditLog.VerifyAsync(_contextFactory, cancellationToken) is long broken)
        {
            checks.Add(new ClosingCheck(CheckLevel.Blocking, string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                App.Core.Resources.Messages.Closing_IntegrityAudit, broken)));
        }
        if (checks.Count == 0)
        {
            checks.Add(new ClosingCheck(CheckLevel.Ok, App.Core.Resources.Messages.Closing_IntegrityOk));
        }
        return checks;
    }

    /// <summary>Offene Rechnungen am angegebenen Tag.</summary>
    private static List<OpenItemReportRow> OpenItemsAt(List<Document> invoices, List<Payment> payments, DateOnly day)
    {
        // Maps each cancellation to its date, so an invoice can be checked against the date of the
        // cancellation that replaced it.
        Dictionary<Guid, DateOnly> cancelled = invoices.Where(d => d.Type == DocumentType.Cancellation)
            .ToDictionary(d => d.Id, d => d.Date);
        // Payments after the reference day are ignored, so the report shows what was open on that
        // day.
        ILookup<Guid, Payment> byDocument = payments.Where(p => p.Date <= day).ToLookup(p => p.DocumentId);
        List<OpenItemReportRow> rows = new();
        foreach (Document invoice in invoices.Where(d => d.Type == DocumentType.Invoice && d.Date <= day))
        {
            // An invoice is skipped only when its cancellation is dated on or before the reference
            // day. If it was cancelled later, it still shows as open for this day.
            if (invoice.CancelledById is { } id && cancelled.TryGetValue(id, out DateOnly cancelledOn) && cancelledOn <= day)
            {
                continue;
            }
            // For an invoice without payments, the lookup returns an empty sequence rather than
            // throwing.
            PaymentState state = OpenItems.StateOf(invoice, byDocument[invoice.Id]);
            if (state.Open > 0)
            {
                rows.Add(new OpenItemReportRow(invoice.Number ?? "", Customer(invoice)?.DisplayName ?? "",
                    invoice.Date, state.DueDate, state.Gross, state.Settled, state.Open,
                    state.DaysOverdue(day), null));
            }
        }
        // Sorted by due date, then by number using ordinal comparison; a missing number was turned
        // into an empty string above.
        return rows.OrderBy(r => r.DueDate).ThenBy(r => r.Number, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The snapshot is deserialized again on every call. Documents without a snapshot yield null,
    /// and callers fall back to empty names.
    /// </summary>
    private static Customer? Customer(Document document) => document.CustomerSnapshotJson is null
        ? null
        : System.Text.Json.JsonSerializer.Deserialize<Customer>(document.CustomerSnapshotJson);
}
