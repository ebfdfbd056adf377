/*
 * Lists every unpaid document with a total line, and handles payments, reminders and recurring
 * invoices for that list. LoadAsync is the central refresh. It reads the dunning settings first,
 * then rebuilds the cached rows, the visible rows, the proposals and the recurring list, and most
 * commands end by calling it. Work that can fail goes through RunAsync, and its bool result
 * decides whether a reload or message follows. Changed is raised whenever documents were created,
 * booked or edited, and an undo event raises it and reloads as well.
 */
using System.Globalization;
using System.IO;
using App.Core.Domain;
using App.Core.Payments;
using App.Core.Validation;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Documents;
using App.Export.Excel;
using App.Mail;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>Overview of all unpaid documents with a grand total, record payment, bulk reminders.</summary>
public sealed partial class OpenItemsViewModel : EditorViewModel
{
    /// <summary>
    /// Captured once when the type is initialised, so all formatting here uses the culture current
    /// at that moment.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    private readonly PaymentService _payments;
    private readonly DocumentService _documents;
    private readonly RecurringInvoiceService _recurring;
    private readonly Core.Settings.ISettingsStore _settings;
    private readonly CompanyProfileService _company;
    private readonly DialogService _dialogs;
    private readonly MailAccount _mail;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Every open row, unfiltered; Items shows a filtered subset, while the counts and sums in the
    /// total line are always taken from this full list.
    /// </summary>
    private List<OpenItemViewRow> _all = [];
    /// <summary>
    /// Replaced on every load and used both for the overdue flags of the rows and for creating
    /// reminders; until the first load it holds default settings.
    /// </summary>
    private Core.Dunning.DunningSettings _dunning = new();

    /// <summary>The shown overview rows.</summary>
    public BulkObservableCollection<OpenItemViewRow> Items { get; } = new();

    /// <summary>The current dunning proposals.</summary>
    public BulkObservableCollection<DunningProposalRow> Proposals { get; } = new();

    /// <summary>The recurring invoices.</summary>
    public System.Collections.ObjectModel.ObservableCollection<RecurringRow> RecurringItems { get; } = new();

    public OpenItemsViewModel(PaymentService payments,
                              DocumentService documents,
                              RecurringInvoiceService recurring,
                              Core.Settings.ISettingsStore settings,
                              CompanyProfileService company,
                              DialogService dialogs,
                              MailAccount mail,
                              UndoService undo,
                              IServiceProvider services)
    {
        _payments = payments;
        _documents = documents;
        _recurring = recurring;
        _settings = settings;
        _company = company;
        _dialogs = dialogs;
        _mail = mail;
        _services = services;
        SumText = "";
        ProposalsText = "";
        RecurringText = "";
        // A payment deleted in the payment dialog is removed only after the undo delay; the list
        // reloads then. The weak handler keeps the undo service from holding this view model.
        System.Windows.WeakEventManager<UndoService, EventArgs>.AddHandler(undo, nameof(UndoService.Changed), OnUndoChanged);
    }

    /// <summary>
    /// An event handler must be async void; LoadAsync catches its own exceptions, so none escape
    /// from here.
    /// </summary>
    private async void OnUndoChanged(object? sender, EventArgs e)
    {
        Changed = true;
        await LoadAsync();
    }

    /// <summary>When true, open documents were changed and the overview should refresh.</summary>
    public bool Changed { get; private set; }

    // ------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------

    /// <summary>Loads the overview, the grand total, the dunning proposals, and the recurring invoices.</summary>
    public async Task LoadAsync()
    {
        try
        {
            // Read first because the row flags and the proposals below both depend on it; when
            // nothing is stored, a default instance is used.
            _dunning = await _settings.GetAsync(Core.Settings.SettingKeys.Dunning, new Core.Dunning.DunningSettings());

            var rows = await _payments.OpenItemsAsync();
            _all = [.. rows.Select(r => new OpenItemViewRow(r, _dunning))];
            ApplyFilter();

            // Proposals are computed against today's date; each pair from the service becomes one
            // row.
            Proposals.ReplaceAll((await _payments.DunningProposalsAsync(_dunning, DateOnly.FromDateTime(DateTime.Today)))
                .Select(p => new DunningProposalRow(p.Item1, p.Item2)));
            ProposalsText = Proposals.Count == 0 ? Strings.Dunning_NoProposals : string.Format(Culture, Strings.Dunning_ProposalCount, Proposals.Count);

            // The recurring list is cleared and rebuilt item by item rather than replaced in one
            // call.
            RecurringItems.Clear();
            foreach (var recurring in await _recurring.ListAsync())
            {
                RecurringItems.Add(new RecurringRow(recurring));
            }

            // Counts due entries as of today. For example, three entries with one due give the
            // due-count text with 1, three with none due give the none-due text, and an empty list
            // gives the none text.
            var dueCount = RecurringItems.Count(r => r.Item.Recurring.IsDue(DateOnly.FromDateTime(DateTime.Today)));
            RecurringText = RecurringItems.Count == 0 ? Strings.Recurring_None : dueCount == 0 ? Strings.Recurring_NoneDue : string.Format(Culture, Strings.Recurring_DueCount, dueCount);
        }
        catch (Exception exception)
        {
            // A failure at any step ends the load; collections filled by earlier steps keep their
            // new contents.
            Log.Error(exception, "Loading open items failed");
            ShowErrors([Strings.Error_SaveFailed]);
        }
    }

    private void ApplyFilter()
    {
        // With OnlyOverdue off, every row passes the filter.
        Items.ReplaceAll(_all.Where(r => !OnlyOverdue || r.IsOverdue));
        // Sums over the full cache, so the filter never changes the line. For example, rows open
        // at 100 and 50, with the second overdue, give count 2, total 150.00 € and overdue 50.00
        // €.
        var grand = _all.Sum(r => r.Row.State.Open);
        var overdue = _all.Where(r => r.IsOverdue).Sum(r => r.Row.State.Open);
        SumText = string.Format(Culture, Strings.OpenItems_Sum, _all.Count, grand.ToString("#,##0.00 €", Culture), overdue.ToString("#,##0.00 €", Culture));
    }

    /// <summary>The selected overview row.</summary>
    [ObservableProperty] private OpenItemViewRow? _selectedItem;
    /// <summary>The current dunning proposal.</summary>
    [ObservableProperty] private DunningProposalRow? _selectedProposal;
    [ObservableProperty] private RecurringRow? _selectedRecurring;

    /// <summary>Shows only overdue documents.</summary>
    [ObservableProperty] private bool _onlyOverdue;

    /// <summary>
    /// Toggling only refilters the cached rows; nothing is reloaded.
    /// </summary>
    partial void OnOnlyOverdueChanged(bool value) => ApplyFilter();

    /// <summary>Line text of the grand total.</summary>
    [ObservableProperty] public partial string SumText { get; private set; }

    /// <summary>Line text over the dunning proposals.</summary>
    [ObservableProperty] public partial string ProposalsText { get; private set; }

    /// <summary>Line text over &quot;Recurring invoices&quot;.</summary>
    [ObservableProperty] public partial string RecurringText { get; private set; }


    [RelayCommand]
    private async Task OpenAsync()
    {
        var item = SelectedItem;
        // The editor's result decides whether anything changed; only then does a reload follow.
        if (item is not null && Views.DocumentEditorWindow.Open(_services, item.Row.Invoice.Id))
        {
            Changed = true;
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task RecordPaymentAsync()
    {
        // Earlier messages are cleared first so that they don't sit beside the new error or
        // success text.
        ClearMessages();
        var item = SelectedItem;
        if (item is null)
        {
            ShowErrors([Strings.OpenItems_SelectFirst]);
            return;
        }

        // A null result means the payment dialog booked or deleted nothing, so neither a reload nor
        // a message follows.
        var bookedMessage = await Views.PaymentWindow.AskAsync(_services, item.Row.Invoice);

        if (bookedMessage is not null)
        {
            Changed = true;
            await LoadAsync();
            // Set after the reload, so the booking message is shown together with the refreshed
            // list.
            SuccessMessage = bookedMessage;
        }
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        // A null path means the save dialog was cancelled.
        var target = _dialogs.SaveFile(DialogService.ExcelSaveFilter, string.Format(Culture, Strings.OpenItems_FileName, DateTime.Today) + ".xlsx");
        if (target is null)
        {
            return;
        }

        // Exports the visible rows, so with OnlyOverdue on, the file holds only overdue documents.
        await RunAsync(() => Task.Run(() => OpenItemsExporter.Export([.. Items.Select(i => i.ToReport())], DateOnly.FromDateTime(DateTime.Today), target)),
            string.Format(Culture, Strings.Doc_SavedAs, target));
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        var target = _dialogs.SaveFile(DialogService.PdfFilter, string.Format(Culture, Strings.OpenItems_FileName, DateTime.Today) + ".pdf");
        if (target is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var profile = await _company.GetAsync();
            // Rows are materialised before rendering moves to the thread pool; the bytes are
            // written once rendering finishes.
            var rows = Items.Select(i => i.ToReport()).ToList();
            var bytes = await Task.Run(() => OpenItemsReport.Render(rows, profile, DateOnly.FromDateTime(DateTime.Today)));
            await File.WriteAllBytesAsync(target, bytes);
        }, string.Format(Culture, Strings.Doc_SavedAs, target));
    }

    // ------------------------------------------------------------------
    // Dunning and recurring invoices
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task CreateReminderAsync()
    {
        ClearMessages();
        var proposal = SelectedProposal;
        if (proposal is null)
        {
            ShowErrors([Strings.OpenItems_SelectFirst]);
            return;
        }

        // Assigned inside the closure; the ! below relies on a true result from RunAsync meaning
        // the assignment ran.
        Document? reminder = null;
        if (await RunAsync(async () =>
        {
            reminder = await _documents.CreateReminderAsync(proposal.Row.Invoice.Id, _dunning);
        }))
        {
            Changed = true;
            // The editor opens before the reload, and its result is not checked here.
            Views.DocumentEditorWindow.Open(_services, reminder!.Id);
            await LoadAsync();
        }
    }

    /// <summary>
    /// Creates a reminder for every proposal; where mail is set up and the user agrees, the
    /// reminders are finalised and sent at once.
    /// </summary>
    [RelayCommand]
    private async Task RemindAllAsync()
    {
        ClearMessages();
        // A snapshot, because LoadAsync later replaces the Proposals collection.
        var proposals = Proposals.ToList();
        if (proposals.Count == 0 || !await _dialogs.ConfirmAsync(
                Strings.Dunning_RemindAllTitle, Strings.Dunning_RemindAllQuestion, Strings.Dunning_RemindAllConfirm))
            return;

        var reminders = new List<Document>();
        // If one creation fails, the loop stops: reminders keeps those created before it, Changed
        // is still raised for them, and created stays false, which skips sending.
        var created = await RunAsync(async () =>
        {
            foreach (var proposal in proposals)
                reminders.Add(await _documents.CreateReminderAsync(proposal.Row.Invoice.Id, _dunning));
        }, Strings.Dunning_RemindAllDone);
        Changed |= reminders.Count > 0;

        // Sending needs three things: every reminder was created, the account can send directly,
        // and the user confirms a second time.
        if (created && (await _mail.LoadAsync()).CanSendDirectly && await _dialogs.ConfirmAsync(
                Strings.Dunning_RemindAllTitle, Strings.Dunning_SendAllQuestion, Strings.Dunning_SendAllConfirm))
        {
            // Each sent mail is named; a mail error stops the loop with its own text, as the month
            // closing does: that reminder stays finalised but unsent, the ones after it stay drafts.
            var sent = new List<string>();
            await RunAsync(async () =>
            {
                foreach (var reminder in reminders)
                {
                    // Each reminder is finalised before its mail is composed, so the mail is built
                    // from the finalised document.
                    var mail = await _mail.ComposeAsync(await _documents.FinalizeAsync(reminder.Id));
                    try
                    {
                        await _mail.SendAsync(mail);
                    }
                    catch (MailException exception)
                    {
                        Log.Warning(exception, "Sending reminder {Id} failed", reminder.Id);
                        // The mail error is rethrown as a validation error under "Mail" carrying
                        // the mail text, which ends the loop.
                        throw new DomainValidationException("Mail", exception.Message);
                    }
                    // Marked sent only after SendAsync returns, recording the recipient address.
                    await _documents.MarkSentAsync(reminder.Id, MailAccount.ViaSmtp, mail.To);
                    sent.Add(string.Format(Culture, Strings.SendMail_Sent, mail.To));
                }
            });
            // With two mails sent, the text becomes the done text followed by two sent lines,
            // joined by spaces.
            SuccessMessage = string.Join(" ", sent.Prepend(Strings.Dunning_RemindAllDone));
        }
        // Reloads in every case past the confirmation, so reminders created as drafts show up even
        // when sending was skipped.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task CreateRecurringDraftsAsync()
    {
        IReadOnlyList<Document> drafts = [];
        if (await RunAsync(async () =>
        {
            drafts = await _recurring.CreateDueDraftsAsync(DateOnly.FromDateTime(DateTime.Today));
        }))
        {
            // The |= keeps Changed true from earlier actions when no draft was created.
            Changed |= drafts.Count > 0;
            await LoadAsync();
            SuccessMessage = drafts.Count == 0 ? Strings.Recurring_NoneDue : string.Format(Culture, Strings.Recurring_DraftsCreated, drafts.Count);
        }
    }

    [RelayCommand]
    private async Task ToggleRecurringAsync()
    {
        var recurring = SelectedRecurring;
        if (recurring is null)
        {
            return;
        }

        // The stored object is flipped in place and then saved; the list reloads only when the
        // save succeeds.
        var stored = recurring.Item.Recurring;
        stored.IsActive = !stored.IsActive;
        if (await RunAsync(() => _recurring.SaveAsync(stored)))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task DeleteRecurringAsync()
    {
        var row = SelectedRecurring;
        // The question names the selected entry; cancelling or having no selection ends the
        // command.
        if (row is null || !await _dialogs.ConfirmAsync(Strings.Recurring_DeleteTitle, string.Format(Culture, Strings.Recurring_DeleteQuestion, row.Name), Strings.Common_Delete))
        {
            return;
        }

        // Deletes by the recurring entry's Id, then reloads on success.
        if (await RunAsync(() => _recurring.DeleteAsync(row.Item.Recurring.Id)))
        {
            await LoadAsync();
        }
    }
}
