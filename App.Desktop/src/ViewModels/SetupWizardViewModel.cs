/*
 * Drives a nine-page first-run wizard whose current page is the 0-based CurrentIndex. The Back,
 * Next and Skip commands move that index, and each change re-notifies the properties that depend
 * on the page. Pages 1 to 4 share the company editor, page 5 uses the number-range editor and page
 * 6 the mailbox editor. LoadAsync should run before the pages are shown so each editor holds the
 * stored state. Next saves the current page's editor and stays put if saving fails, Skip reloads
 * that editor to drop edits, and Next on the last page stores the completion flag and raises
 * Finished.
 */
using App.Core.Settings;
using App.Desktop.Resources;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace App.Desktop.ViewModels;

/// <summary>
/// Assistent beim ersten Start: fuehrt durch Firma, Steuer, Bankverbindung,
/// Steuerberater, Nummernkreis, E-Mail-Postfach und Import. Schritte koennen
/// uebersprungen werden. Am Ende wird "setup.completed" gesetzt, damit der
/// Assistent nicht erneut erscheint.
/// </summary>
public sealed partial class SetupWizardViewModel : ObservableObject
{
    /// <summary>
    /// Handed to ImportWindow.Open by the two import commands.
    /// </summary>
    private readonly ISettingsStore settings;
    private readonly IServiceProvider services;

    /// <summary>
    /// These are 0-based indices into Steps, not step numbers; index 0 and index 8 match none of
    /// them, and ImportStep is not handled by Next or Skip.
    /// </summary>
    public const int CompanyStep = 1;
    public const int TaxStep = 2;
    public const int BankStep = 3;
    public const int AdvisorStep = 4;
    public const int NumbersStep = 5;
    public const int MailStep = 6;
    public const int ImportStep = 7;

    public SetupWizardViewModel(ISettingsStore settings,
        CompanyProfileEditorViewModel company,
        NumberRangesViewModel numberRanges,
        MailSettingsViewModel mail,
        IServiceProvider services)
    {
        this.settings = settings;
        this.services = services;
        this.Company = company;
        this.NumberRanges = numberRanges;
        this.Mail = mail;
        // The order must match the index constants above; only the first and last entries pass
        // false as the third argument.
        this.Steps =
        [
            new SetupStep(Strings.Setup_Step1_Title, Strings.Setup_Step1_Text, false),
            new SetupStep(Strings.Setup_Step2_Title, Strings.Setup_Step2_Text, true),
            new SetupStep(Strings.Setup_Step3_Title, Strings.Setup_Step3_Text, true),
            new SetupStep(Strings.Setup_Step4_Title, Strings.Setup_Step4_Text, true),
            new SetupStep(Strings.Setup_Step5_Title, Strings.Setup_Step5_Text, true),
            new SetupStep(Strings.Setup_Step6_Title, Strings.Setup_Step6_Text, true),
            new SetupStep(Strings.Setup_Step7_Title, Strings.Setup_Step7_Text, true),
            new SetupStep(Strings.Setup_Step8_Title, Strings.Setup_Step8_Text, true),
            new SetupStep(Strings.Setup_Step9_Title, Strings.Setup_Step9_Text, false),
        ];
    }

    /// <summary>
    /// Bearbeitet die Firmenangaben.
    /// </summary>
    public CompanyProfileEditorViewModel Company { get; }

    /// <summary>
    /// Bearbeitet die Nummernkreise.
    /// </summary>
    public NumberRangesViewModel NumberRanges { get; }

    /// <summary>
    /// Bearbeitet das eigene Postfach.
    /// </summary>
    public MailSettingsViewModel Mail { get; }

    /// <summary>
    /// Reihenfolge der Schritte im Assistenten.
    /// </summary>
    public IReadOnlyList<SetupStep> Steps { get; }

    /// <summary>
    /// Index des aktuellen Schritts (0-basiert).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentStep), nameof(StepLabel), nameof(IsLastStep), nameof(CanSkip), nameof(ShowMissingHint))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    private int currentIndex;

    [ObservableProperty]
    public partial string? ImportResult { get; private set; }

    /// <summary>
    /// Would throw outside 0 to 8, but Back is guarded by CanGoBack and Next only increments when
    /// not on the last page.
    /// </summary>
    public SetupStep CurrentStep => Steps[CurrentIndex];
    /// <summary>
    /// For example, CurrentIndex 0 with nine steps formats Setup_StepOf with 1 and 9.
    /// </summary>
    public string StepLabel => string.Format(Strings.Setup_StepOf, CurrentIndex + 1, Steps.Count);
    public bool IsLastStep => CurrentIndex == Steps.Count - 1;
    public bool CanSkip => CurrentStep.HasInput;
    /// <summary>
    /// Shown only on the last page and only while the company editor reports missing invoice data,
    /// so the user sees it before finishing.
    /// </summary>
    public bool ShowMissingHint => IsLastStep && this.Company.MissingForInvoicesText != null;

    public event EventHandler? Finished;

    /// <summary>
    /// Lädt Firma, Nummernkreis und Postfach.
    /// </summary>
    public async Task LoadAsync()
    {
        await this.Company.LoadAsync();
        await this.NumberRanges.LoadAsync();
        await this.Mail.LoadAsync();

        // The value is discarded; the property is read only for whatever its getter does after
        // loading.
        var _ = this.Company.PrimaryBankAccount;
        // Raises a change for Company itself so bindings that read through it re-evaluate after
        // the three loads.
        this.OnPropertyChanged(nameof(this.Company));
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        this.CurrentIndex--;
    }

    /// <summary>
    /// CurrentIndex notifies BackCommand on every change, so Back turns off on page 0.
    /// </summary>
    private bool CanGoBack() => CurrentIndex > 0;

    [RelayCommand]
    private async Task NextAsync()
    {
        switch (CurrentIndex)
        {
            case CompanyStep:
            case TaxStep:
            case BankStep:
            case AdvisorStep:
                // A failed save returns before the messages are cleared and the index moves, so
                // the user stays on the page; on pages 0, 7 and 8 nothing is saved.
                if (!await this.Company.SaveAsync()) return;
                break;

            case NumbersStep:
                if (!await this.NumberRanges.SaveAsync()) return;
                break;

            case MailStep:
                if (!await this.Mail.SaveIfFilledAsync()) return;
                break;
        }

        // Cleared after each successful advance so a message from one page does not linger on the
        // next.
        Company.SuccessMessage = null;
        NumberRanges.SuccessMessage = null;
        Mail.SuccessMessage = null;

        if (IsLastStep)
        {
            // CompleteAsync logs and swallows storage errors, so Finished is raised even when the
            // flag was not stored.
            await CompleteAsync();
            this.Finished?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            this.CurrentIndex++;
        }
    }

    [RelayCommand]
    private async Task SkipAsync()
    {
        // Eingaben verwerfen: den gespeicherten Stand neu laden.
        switch (this.CurrentIndex)
        {
            case CompanyStep:
            case TaxStep:
            case BankStep:
            case AdvisorStep:
                await Company.LoadAsync();
                // The same discarded read as in LoadAsync, repeated after the company data is
                // reloaded.
                var _ = Company.PrimaryBankAccount;
                break;

            case NumbersStep:
                await NumberRanges.LoadAsync();
                break;

            case MailStep:
                await Mail.LoadAsync();
                break;
        }

        // On the last page Skip changes nothing; completion happens only through Next.
        if (!IsLastStep)
        {
            this.CurrentIndex++;
        }
    }

    [RelayCommand]
    private void ImportCustomers()
    {
        // The result text is set only when Open returns true; otherwise any earlier result stays.
        if (ImportWindow.Open(services, ImportKind.Customers))
        {
            ImportResult = Strings.Setup_ImportDone;
        }
    }

    [RelayCommand]
    private void ImportCatalog()
    {
        if (ImportWindow.Open(services, ImportKind.Catalog))
        {
            ImportResult = Strings.Setup_ImportDone;
        }
    }

    public async Task CompleteAsync()
    {
        try
        {
            await this.settings.SetAsync(SettingKeys.SetupCompleted, true);
        }
        catch (Exception ex)
        {
            // A failed write only logs a warning, and the caller is not told.
            Log.Warning(ex, "Could not store setup completion");
        }
    }
}
