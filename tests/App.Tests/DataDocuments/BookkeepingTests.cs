/*
 * Runs the money side of the program on a Books fixture: payments and open items, dunning and
 * reminders, recurring invoices, expenses with archived receipt files, month closing and bank
 * import. Each test starts from a fresh data folder with a company and one business customer, and
 * creates finalized invoices through Books.InvoiceAsync, whose single line carries 19 % VAT.
 * Services that Books does not hold are built directly over the folder's context factory. Refusals
 * are checked against their exact text in Messages, read from the single error of the
 * DomainValidationException.
 */
using App.Core.Bookkeeping;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Payments;
using App.Core.Resources;
using App.Core.Settings;
using App.Core.Validation;
using App.Data.Services;

namespace App.Tests.DataDocuments;

public class BookkeepingTests
{
    [Fact]
    public async Task Payment_with_cash_discount_settles_the_open_item()
    {
        using var books = await Books.CreateAsync();
        // A net of 100 at 19 % gives a gross of 119, the amount payments are set against.
        var invoice = await books.InvoiceAsync(100m);

        var state = await books.Payments.AddAsync(new Payment { DocumentId = invoice.Id, Date = Books.Today, Amount = 100m });
        // Paying 100 of 119 leaves 19 open and moves the invoice to PartiallyPaid.
        Assert.Equal(19m, state.Open);
        Assert.Equal(19m, Assert.Single(await books.Payments.OpenItemsAsync()).State.Open);
        Assert.Equal(DocumentStatus.PartiallyPaid, (await books.Documents.GetAsync(invoice.Id))!.Status);

        // The cash discount counts towards settling: 15 paid plus 4 discount covers the remaining
        // 19, so the open item closes and the invoice is Paid.
        await books.Payments.AddAsync(new Payment { DocumentId = invoice.Id, Date = Books.Today, Amount = 15m, CashDiscount = 4m });
        Assert.Empty(await books.Payments.OpenItemsAsync());
        Assert.Equal(DocumentStatus.Paid, (await books.Documents.GetAsync(invoice.Id))!.Status);

        var draft = await books.DraftAsync(DocumentType.Invoice, null, ("Arbeit", 1, 5m, LineKind.Normal));
        var notPayable = await Assert.ThrowsAsync<DomainValidationException>(() =>
            books.Payments.AddAsync(new Payment { DocumentId = draft.Id, Date = Books.Today, Amount = 1m }));
        Assert.Equal(Messages.Payment_NotPayable, Books.Message(notPayable));
        var future = await Assert.ThrowsAsync<DomainValidationException>(() =>
            books.Payments.AddAsync(new Payment { DocumentId = invoice.Id, Date = Books.Today.AddDays(1), Amount = 1m }));
        Assert.Equal(Messages.Payment_DateInFuture, Books.Message(future));
    }

    [Fact]
    public async Task Dunning_proposal_becomes_a_reminder_with_interest_and_flat_fee()
    {
        using var books = await Books.CreateAsync();
        // Dated 60 days back so that the invoice is overdue today.
        var invoice = await books.InvoiceAsync(1000m, Books.Today.AddDays(-60));
        // Stored and read back as the dunning settings page and the open items page do.
        var settings = books.Folder.Get<ISettingsStore>();
        await settings.SetAsync(SettingKeys.Dunning, new DunningSettings
        {
            ChargeInterest = true, ChargeFlatFee = true,
            BaseRates = [new BaseInterestRate(new DateOnly(2020, 1, 1), 2m)],
        });
        var dunning = await settings.GetAsync(SettingKeys.Dunning, new DunningSettings());
        // The round trip through the settings store yields the levels 0, 1 and 2, although only
        // interest, fee and base rates were set.
        Assert.Equal([0, 1, 2], dunning.Levels.Select(l => l.Level));

        // The one overdue invoice is proposed at level 0, since no reminder exists for it yet.
        var (row, proposal) = Assert.Single(await books.Payments.DunningProposalsAsync(dunning, Books.Today));
        Assert.Equal(invoice.Id, row.Invoice.Id);
        Assert.Equal(0, proposal.Level.Level);

        // The payment reminder (level 0) carries no charges; one open draft at a time.
        var first = await books.Documents.CreateReminderAsync(invoice.Id, dunning);
        // The level-0 line carries the open gross of 1190, that is 1000 net plus 19 %.
        Assert.Equal(1190m, Assert.Single(first.Lines).UnitPrice);
        // While its reminder draft is open, the invoice is no longer proposed.
        Assert.Empty(await books.Payments.DunningProposalsAsync(dunning, Books.Today));
        var twice = await Assert.ThrowsAsync<DomainValidationException>(() => books.Documents.CreateReminderAsync(invoice.Id, dunning));
        Assert.Equal(Messages.Reminder_OpenDraftExists, Books.Message(twice));
        // Finalizing the first reminder is what allows the next one to be created.
        await books.Documents.FinalizeAsync(first.Id);

        // Business customer: in default 31 days after the due date (16 days ago), 11 % a year.
        var second = await books.Documents.CreateReminderAsync(invoice.Id, dunning);
        // Sequence counts the invoice's reminders from 0, so the second one is 1.
        Assert.Equal(1, second.Sequence);
        // The interest line works out as 1190 × 11 / 100 × 16 / 365 = 5.738…, rounded to 5.74; the
        // other lines are the open 1190 and charges of 5 and 40.
        Assert.Equal([1190m, 5m, Math.Round(1190m * 11m / 100m * 16m / 365m, 2), 40m], second.Lines.Select(l => l.UnitPrice));
    }

    [Fact]
    public async Task Recurring_invoice_creates_its_due_draft_once()
    {
        using var books = await Books.CreateAsync();
        var template = await books.InvoiceAsync(50m);
        var recurring = new RecurringInvoiceService(books.Folder.Db);
        // The padded name is accepted; the template is a finalized invoice.
        await recurring.SaveAsync(new RecurringInvoice { Name = " Wartung ", TemplateDocumentId = template.Id, NextDate = Books.Today });
        Assert.Equal(template.Number, Assert.Single(await recurring.ListAsync()).TemplateNumber);

        // A NextDate equal to the given day counts as due, so one draft is made, with the service
        // period starting that day.
        var draft = Assert.Single(await recurring.CreateDueDraftsAsync(Books.Today));
        Assert.Equal(DocumentStatus.Draft, draft.Status);
        Assert.Equal(Books.Today, draft.ServicePeriodStart);
        Assert.Equal(50m, (await books.Documents.GetAsync(draft.Id))!.NetTotal);
        // After the run the schedule is no longer due on the same day: a second run makes nothing
        // and the due count is 0.
        Assert.Empty(await recurring.CreateDueDraftsAsync(Books.Today));
        Assert.Equal(0, await recurring.CountDueAsync(Books.Today));

        var invalid = await Assert.ThrowsAsync<DomainValidationException>(() =>
            recurring.SaveAsync(new RecurringInvoice { Name = "Entwurf", TemplateDocumentId = draft.Id, NextDate = Books.Today }));
        Assert.Equal(Messages.Recurring_TemplateInvalid, Books.Message(invalid));
    }

    [Fact]
    public async Task Expense_from_a_file_is_archived_and_found_again_as_duplicate()
    {
        using var books = await Books.CreateAsync();
        var inbox = Directory.CreateDirectory(Path.Combine(books.Folder.Paths.Root, "Eingang")).FullName;
        var file = Path.Combine(inbox, "beleg.png");
        await File.WriteAllBytesAsync(file, [1, 2, 3]);
        Assert.Single(await books.Expenses.ListInboxAsync(inbox));

        // The draft keeps the path of the file it was made from.
        var draft = await books.Expenses.DraftFromFileAsync(file);
        Assert.Equal(file, draft.FilePath);
        var expense = draft.Expense;
        expense.Supplier = " Baumarkt ";
        expense.DocumentNumber = "B-17";
        expense.Amounts = [new ExpenseAmount { VatRate = 19m, Net = 100m, Tax = 19m }];
        // Gross is net plus tax, 100 + 19 = 119.
        expense = await books.Expenses.SaveAsync(expense, file);
        Assert.Equal(119m, expense.Gross);
        // Saving with the file archives it: the check on the stored file passes and the inbox is
        // empty afterwards.
        Assert.True(await books.Expenses.VerifyFileAsync(expense));
        Assert.Empty(await books.Expenses.ListInboxAsync(inbox));

        // Supplier and document number match despite case and separators: BAUMARKT against the
        // padded supplier name, and "b 17" against B-17.
        var byNumber = new Expense { Supplier = "BAUMARKT", DocumentNumber = "b 17", Date = Books.Today };
        Assert.Equal(expense.Id, Assert.Single(await books.Expenses.FindDuplicatesAsync(byNumber, null)).Id);
        var byFile = new Expense { Supplier = "Anderer", DocumentNumber = "", Date = Books.Today };
        // A different supplier with no number still matches through the same file.
        Assert.Single(await books.Expenses.FindDuplicatesAsync(byFile, file));
        // The same supplier with neither a number nor a file is not a duplicate.
        Assert.Empty(await books.Expenses.FindDuplicatesAsync(new Expense { Supplier = "Baumarkt", DocumentNumber = "", Date = Books.Today }, null));

        // A receipt without a number is stored without one.
        var unnumbered = await books.Expenses.SaveAsync(new Expense
        {
            Supplier = "Kiosk", DocumentNumber = " ", Date = Books.Today,
            Amounts = [new ExpenseAmount { VatRate = 7m, Net = 10m, Tax = 0.7m }],
        }, null);
        // A number made only of whitespace is stored as null.
        Assert.Null(unnumbered.DocumentNumber);
    }

    [Fact]
    public async Task Month_closing_prepares_transmits_and_locks_the_expenses()
    {
        using var books = await Books.CreateAsync();
        // The first day of the previous month; the invoice and the expense are dated two and three
        // days later, inside that month.
        var first = new DateOnly(Books.Today.Year, Books.Today.Month, 1).AddMonths(-1);
        var invoice = await books.InvoiceAsync(100m, first.AddDays(2));
        var expense = await books.Expenses.SaveAsync(new Expense
        {
            Supplier = "Baumarkt", DocumentNumber = "B-1", Date = first.AddDays(3),
            Amounts = [new ExpenseAmount { VatRate = 19m, Net = 10m, Tax = 1.9m }],
        }, null);
        var closings = new MonthClosingService(books.Folder.Db, books.Folder.Get<ISettingsStore>(), books.Documents, books.Expenses);

        var preparation = await closings.PrepareAsync(first.Year, first.Month);
        // The preparation collects the month's finalized invoices and expenses and runs checks,
        // one of which reports the integrity as correct.
        Assert.Equal(invoice.Id, Assert.Single(preparation.Data.Invoices).Document.Id);
        Assert.Single(preparation.Data.Expenses);
        Assert.Contains(preparation.Checks, c => c.Message == Messages.Closing_IntegrityOk);
        Assert.True(preparation.CanCreatePackage);

        var package = Path.Combine(books.Folder.Paths.Root, "paket.zip");
        await File.WriteAllBytesAsync(package, [9, 9]);
        // Marking the package as transmitted records the expenses it covered, and those expenses
        // become locked.
        var closing = await closings.MarkTransmittedAsync(preparation.Data, package, "berater@example.de");
        Assert.Equal([expense.Id], closing.ExpenseIds);
        Assert.Single(await closings.ListAsync());
        Assert.NotNull((await closings.PrepareAsync(first.Year, first.Month)).LastTransmission);
        // With that month already transmitted, ReminderDueAsync returns null.
        Assert.Null(await closings.ReminderDueAsync(Books.Today, 1));

        // Refused: deleting an expense locked by the closing.
        var locked = await Assert.ThrowsAsync<DomainValidationException>(() => books.Expenses.DeleteAsync(expense.Id));
        Assert.Equal(Messages.Expense_Locked, Books.Message(locked));
    }

    [Fact]
    public async Task Bank_import_prepares_matches_and_confirm_books_the_payment()
    {
        using var books = await Books.CreateAsync();
        var invoice = await books.InvoiceAsync(100m);
        var bank = new BankImportService(books.Folder.Db);
        // The amount equals the invoice gross of 119 and the purpose names the invoice number, and
        // the preparation matches the transaction to that invoice.
        var transaction = new BankTransaction(Books.Today, 119m, "Berg GmbH", "DE89370400440532013000",
            $"Rechnung {invoice.Number}", "REF-1");

        var row = Assert.Single(await bank.PrepareAsync([transaction]));
        // AlreadyDone is null for a transaction that has never been booked.
        Assert.Null(row.AlreadyDone);
        Assert.Equal(invoice.Id, Assert.Single(row.Match.Parts).Invoice.Id);

        // The fingerprint from the preparation identifies the transaction, so the same decision
        // confirmed again is counted as skipped instead of booking a second payment.
        var result = await bank.ConfirmAsync([new BankDecision(transaction, row.Fingerprint, row.Match.Parts, false)]);
        Assert.Equal(1, result.Payments);
        Assert.True((await books.Payments.GetStateAsync(invoice.Id)).IsPaid);
        Assert.Equal(BankBookingStatus.Assigned, Assert.Single(await bank.PrepareAsync([transaction])).AlreadyDone);
        Assert.Equal(1, (await bank.ConfirmAsync([new BankDecision(transaction, row.Fingerprint, row.Match.Parts, false)])).Skipped);
    }
}
