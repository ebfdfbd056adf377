/*
 * Drives the closing of one month. The selected Month is sent to MonthClosingService for
 * preparation, and the resulting checks, totals and advisor address are shown. From there the user
 * can preview the overview PDF, mail the package to the advisor or save it as a zip. CheckAsync
 * stores the result in _preparation, and the preview, send and save commands read that field and
 * do nothing while it is null, so a check for the shown month must have completed first. Sending
 * and saving each build a new zip through BuildPackageAsync, can mark the month as transmitted,
 * and then reload history and checks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using App.Core;
using App.Core.Bookkeeping;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Validation;
using App.Data;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Export.Package;
using App.Mail;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// Monatsabschluss: Monat waehlen, Vorab-Pruefung, Vorschau, Versand oder Zip speichern, Historie.
/// </summary>
public sealed partial class MonthClosingViewModel(
    MonthClosingService closing,
    IMonthOverviewRenderer overview,
    MailAccount mail,
    TextTemplateService templates,
    DataPaths paths,
    DialogService dialogs,
    Navigator navigator) : EditorViewModel
{
    /// <summary>
    /// Read once when the type is first used, so month names, amounts and messages follow the
    /// culture current at that moment.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    private readonly MonthClosingService closing = closing;
    private readonly IMonthOverviewRenderer overview = overview;
    private readonly MailAccount mail = mail;
    private readonly TextTemplateService templates = templates;
    private readonly DataPaths paths = paths;
    private readonly DialogService dialogs = dialogs;
    private readonly Navigator navigator = navigator;
    /// <summary>
    /// Holds the result of the last check that finished for the month still selected; it is null
    /// before the first check, while a check runs, after a failed check, and when the month changed
    /// during the check.
    /// </summary>
    private ClosingPreparation? _preparation;

    /// <summary>Die letzten Monate.</summary>
    public IReadOnlyList<Option<DateOnly>> Months { get; } = Enumerable.Range(0, 25)
        .Select(i => new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-i))
        .Select(m => new Option<DateOnly>(m, m.ToString("MMMM yyyy", Culture)))
        .ToList();

    /// <summary>Die Vorab-Pruefung.</summary>
    public ObservableCollection<CheckRow> Checks { get; } = [];

    /// <summary>Die bisherigen Abschluesse.</summary>
    public ObservableCollection<ClosingHistoryRow> History { get; } = [];

    /// <summary>
    /// Defaults to the first day of the previous month, which is the second entry of Months (the
    /// current month and the 24 before it); AddMonths rolls January back to December of the prior
    /// year.
    /// </summary>
    [ObservableProperty]
    public partial DateOnly Month { get; set; } = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1)
        .AddMonths(-1);

    /// <summary>
    /// These display values are set only after a successful check for the still-selected month, so
    /// after a failure they keep the previous month's values while CanCreate is false.
    /// </summary>
    [ObservableProperty] public partial string StatusText { get; private set; } = "";
    [ObservableProperty] public partial CheckLevel Level { get; private set; }
    [ObservableProperty] public partial bool CanCreate { get; private set; }
    [ObservableProperty] public partial string RevenueText { get; private set; } = "";
    [ObservableProperty] public partial string ExpenseText { get; private set; } = "";
    [ObservableProperty] public partial string OpenItemsText { get; private set; } = "";
    /// <summary>
    /// Null when the company's advisor address is blank, otherwise trimmed; SendAsync refuses to
    /// send while it is null.
    /// </summary>
    [ObservableProperty] public partial string? AdvisorEmail { get; private set; }

    /// <summary>True, solange alles in Ordnung ist.</summary>
    public bool IsOk => Level == CheckLevel.Ok;

    /// <summary>True bei Hinweisen.</summary>
    public bool IsWarning => Level == CheckLevel.Warning;

    /// <summary>True, wenn der Abschluss blockiert ist.</summary>
    public bool IsBlocking => Level == CheckLevel.Blocking;

    /// <summary>
    /// Laedt Historie und prueft den aktuellen Monat.
    /// </summary>
    public async Task LoadAsync()
    {
        // History is rebuilt from scratch, keeping the order ListAsync returns.
        History.Clear();
        foreach (MonthClosing monthClosing in await closing.ListAsync())
        {
            History.Add(new ClosingHistoryRow(monthClosing));
        }

        // Exceptions from the check are not caught here and reach the caller of LoadAsync.
        await CheckAsync();
    }

    /// <summary>
    /// Ich pruefe den ausgewaehlten Monat.
    /// </summary>
    /// <returns>Eine Aufgabe, die nach der Pruefung abgeschlossen ist.</returns>
    [RelayCommand]
    private async Task CheckAsync()
    {
        // CanCreate and _preparation are cleared before the await, so no command acts on the old
        // month while the new one is prepared.
        IsBusy = true;
        ClosingPreparation preparation;
        // The month is captured so the comparison after the await can tell whether the selection
        // changed meanwhile.
        DateOnly month = Month;
        _preparation = null;
        CanCreate = false;
        try
        {
            // If PrepareAsync throws, _preparation stays empty and the exception propagates
            // after IsBusy is reset.
            preparation = await this.closing.PrepareAsync(month.Year, month.Month);
            // A newer selection started its own check through OnMonthChanged, so this result is
            // dropped; the return inside try still runs the finally block.
            if (month != Month)
            {
                return;
            }

            _preparation = preparation;
        }
        finally
        {
            IsBusy = false;
        }

        // Rows are rebuilt only after a successful, still-current preparation, each paired with
        // the label and navigation command from ActionFor.
        Checks.Clear();
        foreach (ClosingCheck check in preparation.Checks)
        {
            (string? label, System.Windows.Input.ICommand? action) = ActionFor(check.Action);
            Checks.Add(new CheckRow(check, label, action));
        }

        Level = preparation.Level;
        CanCreate = preparation.CanCreatePackage;
        StatusText = Level switch
        {
            CheckLevel.Blocking => Strings.Closing_Status_Blocking,
            CheckLevel.Warning => Strings.Closing_Status_Warning,
            _ => Strings.Closing_Status_Ok
        };
        // IsOk, IsWarning and IsBlocking are computed from Level, and the generated Level setter
        // does not announce them, so they are raised here.
        OnPropertyChanged(nameof(IsOk));
        OnPropertyChanged(nameof(IsWarning));
        OnPropertyChanged(nameof(IsBlocking));

        // Totals use the company's chart of accounts; amounts go through Money, and the open-item
        // count is inserted as a plain number.
        MonthSummary summary = MonthSummary.Create(preparation.Data, preparation.Data.Company.ChartOfAccounts);
        RevenueText = string.Format(
            Culture,
            Strings.Closing_Revenue,
            Money(summary.RevenueNet),
            Money(summary.RevenueTax));
        ExpenseText = string.Format(
            Culture,
            Strings.Closing_Expenses,
            Money(summary.ExpenseNet),
            Money(summary.InputTax));
        OpenItemsText = string.Format(Culture, Strings.Closing_OpenItems, summary.OpenItems.Count, Money(summary.OpenTotal));

        AdvisorEmail = string.IsNullOrWhiteSpace(preparation.Data.Company.TaxAdvisorEmail)
            ? null
            : preparation.Data.Company.TaxAdvisorEmail.Trim();
        // Reached only when the whole check completed for the month still selected.
        ClearMessages();
    }

    /// <summary>
    /// Maps a check's action to a button label and a command that navigates to the page that
    /// resolves it; DatevSettings and ExpenseCategories both open the "datev" settings section, and
    /// any other action yields no label and no command.
    /// </summary>
    private (string? label, System.Windows.Input.ICommand? action) ActionFor(CheckAction action) => action switch
    {
        CheckAction.ShowDrafts => (Strings.Closing_Action_Drafts, new RelayCommand(() => navigator.Navigate(typeof(App.Desktop.Views.Pages.InvoicesPage)))),
        CheckAction.ShowExpenses => (Strings.Closing_Action_Expenses, new RelayCommand(() => navigator.Navigate(typeof(App.Desktop.Views.Pages.ExpensesPage)))),
        CheckAction.DatevSettings or CheckAction.ExpenseCategories =>
            (Strings.Closing_Action_Datev, new RelayCommand(() => navigator.Navigate(typeof(App.Desktop.Views.Pages.SettingsPage), "datev"))),
        CheckAction.AdvisorSettings => (Strings.Closing_Action_Advisor, new RelayCommand(() => navigator.Navigate(typeof(App.Desktop.Views.Pages.SettingsPage), "advisor"))),
        _ => (null, null)
    };

    /// <summary>
    /// Ich zeige die Monatsuebersicht.
    /// </summary>
    /// <returns>Eine Aufgabe, die nach dem Oeffnen abgeschlossen ist.</returns>
    [RelayCommand]
    private async Task PreviewAsync()
    {
        // A local copy is used because a check started meanwhile can reset the field.
        ClosingPreparation? p = _preparation;
        if (p is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Rendering runs on the thread pool, with the summary recomputed from the prepared
            // data.
            byte[] pdf = await Task.Run(() => overview.Render(p.Data, MonthSummary.Create(p.Data, p.Data.Company.ChartOfAccounts)));
            // The file name depends only on the period, so a later preview of the same period
            // overwrites the earlier file.
            string file = Path.Combine(Path.GetTempPath(), AppInfo.DataFolderName, $"Monatsuebersicht_{p.Data.Period}.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, pdf);
            // UseShellExecute opens the PDF in the application associated with the file type.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        });
    }

    /// <summary>
    /// Ich versende das Paket an den Steuerberater.
    /// </summary>
    /// <returns>Eine Aufgabe, die nach dem Versand abgeschlossen ist.</returns>
    [RelayCommand]
    private async Task SendAsync()
    {
        ClosingPreparation? p = _preparation;
        if (p is null || !p.CanCreatePackage)
        {
            return;
        }

        if (AdvisorEmail is null)
        {
            ShowErrors([Strings.Closing_NoAdvisorEmail]);
            return;
        }

        if (!await dialogs.ConfirmAsync(
                Strings.Closing_SendTitle,
                string.Format(Culture, Strings.Closing_SendMessage, p.Data.Label, AdvisorEmail),
                Strings.Closing_SendConfirm))
        {
            return;
        }

        // Loaded outside RunAsync, so a failure here is not handled by it.
        MailSettings account = await mail.LoadAsync();

        string? result = null;
        // SuccessMessage is set only when RunAsync reports success, and result stays null if the
        // lambda stopped early without an exception.
        if (await RunAsync(async () =>
        {
            (MonthPackage package, string file) = await BuildPackageAsync(p);
            List<string> files = [file];
            // When the user declines splitting, the full zip remains on disk, its path is
            // reported, nothing is sent and the month is not marked.
            if (package.TotalSize > MonthPackage.MailLimitBytes)
            {
                // Converts bytes to MiB with one decimal; 15,728,640 bytes gives 15.0.
                string size = (package.TotalSize / 1024.0 / 1024.0).ToString("0.0", Culture);
                if (!await dialogs.ConfirmAsync(
                        Strings.Closing_TooLargeTitle,
                        string.Format(Culture, Strings.Closing_TooLargeMessage, size),
                        Strings.Closing_Split))
                {
                    result = string.Format(Culture, Strings.Closing_TooLargeSaved, file);
                    return;
                }

                // Parts are written to a "Teile" folder beside the full zip, and only they are
                // mailed.
                IReadOnlyList<string> parts = await Task.Run(
                    () => package.WriteParts(Path.Combine(Path.GetDirectoryName(file)!, "Teile"), MonthPackage.MailLimitBytes));
                files = [.. parts];
            }

            // A default template wins; with none at all the note is empty.
            string note = (await templates.ListAsync(TextTemplateArea.MonthClosingEmail, CancellationToken.None))
                .OrderByDescending(t => t.IsDefault)
                .FirstOrDefault()?.Text ?? "";
            string body = DocumentPlaceholders.RenderMonthClosing(note, p.Data.Company, p.Data.Label);

            for (int i = 0; i < files.Count; i++)
            {
                // The part suffix is added only when there are several files; with three parts the
                // first mail gets part 1 of 3.
                string subject = string.Format(Culture, Strings.Closing_MailSubject, p.Data.Label, p.Data.Company.Name)
                                 + (files.Count > 1 ? string.Format(Culture, Strings.Closing_MailPart, i + 1, files.Count) : "");
                // Each mail carries exactly one zip, read fully into memory.
                OutgoingMail message = new(
                    AdvisorEmail,
                    subject,
                    body,
                    [new MailAttachment(Path.GetFileName(files[i]), await File.ReadAllBytesAsync(files[i]), "application/zip")],
                    account.CopyToSelf);

                if (account.CanSendDirectly)
                {
                    try
                    {
                        await mail.SendAsync(message);
                    }
                    catch (MailException exception)
                    {
                        // The mail error is logged and rethrown as a validation error; this stops
                        // the remaining parts, and parts sent before it stay sent while the month
                        // is not marked.
                        Serilog.Log.Warning(exception, "Sending month package failed");
                        throw new DomainValidationException("Mail", exception.Message);
                    }
                }
                else
                {
                    await mail.OpenInMailProgramAsync(message);
                }
            }

            // Always records the full zip path and the advisor address, even when split parts were
            // mailed.
            await closing.MarkTransmittedAsync(p.Data, file, AdvisorEmail!);
            await LoadAsync();
            result = account.CanSendDirectly
                ? string.Format(Culture, Strings.Closing_Sent, p.Data.Label, AdvisorEmail)
                : Strings.Closing_DraftOpened;
        }))
        {
            SuccessMessage = result;
        }
    }

    /// <summary>
    /// Ich speichere das Paket als Zip.
    /// </summary>
    /// <returns>Eine Aufgabe, die nach dem Speichern abgeschlossen ist.</returns>
    [RelayCommand]
    private async Task SaveAsync()
    {
        ClosingPreparation? p = _preparation;
        if (p is null || !p.CanCreatePackage)
        {
            return;
        }

        string? target = null;
        // The zip is built before the save dialog opens, so cancelling leaves it in the
        // month-closing folder and returns without any message.
        if (!await RunAsync(async () =>
            {
                (MonthPackage package, string file) = await BuildPackageAsync(p);
                target = dialogs.SaveFile(DialogService.ZipFilter, package.FileName);
                if (target is not null)
                {
                    // An existing file at the chosen path is replaced.
                    File.Copy(file, target, overwrite: true);
                }
            }) || target is null)
        {
            return;
        }

        if (await dialogs.ConfirmAsync(Strings.Closing_MarkTitle, Strings.Closing_MarkMessage, Strings.Closing_MarkConfirm))
        {
            await RunAsync(async () =>
            {
                // For a saved file, the directory of the target is recorded as the recipient, or
                // the target itself when it has no directory.
                await closing.MarkTransmittedAsync(p.Data, target, Path.GetDirectoryName(target) ?? target);
                await LoadAsync();
            }, string.Format(Culture, Strings.Closing_Saved, target));
        }
        else
        {
            SuccessMessage = string.Format(Culture, Strings.Closing_SavedOnly, target);
        }
    }

    /// <summary>
    /// Builds and writes the zip on the thread pool, under a folder for the period and a timestamp
    /// folder such as "-140509" for 14:05:09, so builds in different seconds never overwrite each
    /// other.
    /// </summary>
    private async Task<(MonthPackage Package, string File)> BuildPackageAsync(ClosingPreparation p)
    {
        return await Task.Run(() =>
        {
            DateTime creation = DateTime.Now;
            MonthPackage package = MonthPackage.Create(
                p.Data,
                p.Datev,
                paths.ArchiveFolder,
                overview,
                p.HasDatevNumbers,
                creation);
            string file = Path.Combine(
                paths.MonthClosingFolder,
                p.Data.Period,
                creation.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture),
                package.FileName);
            package.WriteZip(file);
            return (package, file);
        });
    }

    /// <summary>
    /// Uses the current culture's separators; under a German culture 1234.5 becomes "1.234,50 €".
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0.00 €", Culture);

    /// <summary>
    /// Each month change re-runs the check; the task is not awaited, and only a failure for the
    /// month still selected is shown.
    /// </summary>
    partial void OnMonthChanged(DateOnly value) => _ = CheckMonthAsync(value);

    /// <summary>
    /// A failure for the month still selected is logged and shown; a failure for a month no longer
    /// selected is not caught here and ends in the discarded task.
    /// </summary>
    private async Task CheckMonthAsync(DateOnly value)
    {
        try
        {
            await CheckAsync();
        }
        catch (Exception exception) when (value == Month)
        {
            Serilog.Log.Warning(exception, "Preparing month closing failed");
            ShowErrors([exception.Message]);
        }
    }
}
