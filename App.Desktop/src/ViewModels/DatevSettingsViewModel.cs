/*
 * Loads the DATEV export settings, the revenue accounts for both charts (SKR03 and SKR04) and the
 * expense categories into bindable properties and rows, then writes them back. LoadAsync fills the
 * rows, and SaveAsync reads them back by key and reloads after a successful save. The category
 * commands change only the in-memory list, except for deleting a row that is already stored.
 */
namespace App.Desktop.ViewModels;

using System.Collections.ObjectModel;
using App.Core.Bookkeeping;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>One line of a VAT summary: its label and the formatted amount.</summary>
public sealed record VatLine(string Label, string Amount)
{
    /// <summary>
    /// Joins label and amount with a single space.
    /// </summary>
    public override string ToString() => $"{Label} {Amount}";
}

/// <summary>
/// Verwaltung → DATEV &amp; Konten: debtor handling, input-tax keys, the revenue
/// accounts of both charts and the expense categories.
/// </summary>
public sealed partial class DatevSettingsViewModel : EditorViewModel
{
    private readonly MonthClosingService _closing;
    private readonly ExpenseService _expenses;
    private readonly DialogService _dialogs;

	/// <summary>
	/// The option lists are built once here, each pairing an enum value with its localized label
	/// for the pickers.
	/// </summary>
	public DatevSettingsViewModel(MonthClosingService closing, ExpenseService expenses, DialogService dialogs)
    {
        _closing = closing; _expenses = expenses; _dialogs = dialogs;
        DebtorModes =
        [
            new Option<DebtorMode>(DebtorMode.Individual, Strings.Datev_DebtorIndividual),
            new Option<DebtorMode>(DebtorMode.Collective, Strings.Datev_DebtorCollective),
        ];
        InputTaxModes =
        [
            new Option<InputTaxMode>(InputTaxMode.TaxKey, Strings.Datev_InputTaxKey),
            new Option<InputTaxMode>(InputTaxMode.AutomaticAccount, Strings.Datev_InputTaxAutomatic),
        ];
    }

    public IReadOnlyList<Option<DebtorMode>> DebtorModes { get; }
    public IReadOnlyList<Option<InputTaxMode>> InputTaxModes { get; }
    public IReadOnlyList<Option<decimal>> VatRates => Options.VatRates;

    public ObservableCollection<AccountRow> Accounts { get; } = [];
    public ObservableCollection<CategoryRow> Categories { get; } = [];

    [ObservableProperty] private DebtorMode _debtorMode;
    [ObservableProperty] private string? _collectiveDebtor;
    [ObservableProperty] private string? _collectiveCreditor;
    [ObservableProperty] private InputTaxMode _inputTaxMode;
    [ObservableProperty] private string? _taxKey19;
    [ObservableProperty] private string? _taxKey7;
    [ObservableProperty] private bool _exportPayments;
    [ObservableProperty] private CategoryRow? _selectedCategory;

    /// <summary>
    /// Must run before SaveAsync, which looks up the account rows this method creates.
    /// </summary>
    public async Task LoadAsync()
    {
        var s = await _closing.GetDatevSettingsAsync();
        DebtorMode = s.DebtorMode;
        CollectiveDebtor = s.CollectiveDebtorAccount;
        CollectiveCreditor = s.CollectiveCreditorAccount;
        InputTaxMode = s.InputTaxMode;
        TaxKey19 = s.TaxKeyInput19;
        TaxKey7 = s.TaxKeyInput7;
        ExportPayments = s.ExportPayments;

        // Clearing first lets a reload after saving replace the rows instead of adding duplicates.
        Accounts.Clear();
        Account("Standard19", Strings.Datev_Account_Standard19, a => a.Standard19);
        Account("Standard7", Strings.Datev_Account_Standard7, a => a.Standard7);
        Account("Standard0", Strings.Datev_Account_Standard0, a => a.Standard0);
        Account("Kleinunternehmer", Strings.Datev_Account_Kleinunternehmer, a => a.Kleinunternehmer,
            hint: Strings.Datev_AskAdvisor);
        Account("ReverseCharge", Strings.Datev_Account_ReverseCharge, a => a.ReverseCharge,
            hint: Strings.Datev_AskAdvisor);
        Account("TaxFree", Strings.Datev_Account_TaxFree, a => a.TaxFree, hint: Strings.Datev_AskAdvisor);
        Account("Bank", Strings.Datev_Account_Bank, a => a.Bank);
        Account("Cash", Strings.Datev_Account_Cash, a => a.Cash);

        Categories.Clear();
        // Each stored category is copied into an editable row, keeping Id and CreatedAt so that
        // saving can tell stored rows from new ones.
        foreach (var c in await _expenses.ListCategoriesAsync(true))
            Categories.Add(new CategoryRow
            {
                Id = c.Id, CreatedAt = c.CreatedAt, Name = c.Name, AccountSkr03 = c.AccountSkr03,
                AccountSkr04 = c.AccountSkr04, DefaultVatRate = c.DefaultVatRate, IsActive = c.IsActive,
            });

        // Captures the loaded settings s, so each row holds one account kind with its SKR03 and
        // SKR04 numbers side by side.
        void Account(string key, string label, Func<RevenueAccounts, string?> get,
            string? hint = null) => Accounts.Add(new AccountRow(key, label, hint)
            {
                Skr03 = get(s.Skr03),
                Skr04 = get(s.Skr04),
            });
    }

    [RelayCommand]
    private void AddCategory()
    {
        // The new row keeps the default CreatedAt, which DeleteCategoryAsync treats as never
        // saved.
        var row = new CategoryRow { Name = Strings.Datev_NewCategory };
        Categories.Add(row);
        // Selecting the new row puts it straight into editing.
        SelectedCategory = row;
    }

    [RelayCommand]
    private async Task DeleteCategoryAsync(CategoryRow? row)
    {
        // A row passed in as the command parameter wins; otherwise the current selection is used.
        row ??= SelectedCategory;
        if (row is null || !await _dialogs.ConfirmAsync(Strings.Datev_DeleteCategoryTitle,
            string.Format(Strings.Datev_DeleteCategoryMessage, row.Name), Strings.Common_Delete)) return;

        if (row.CreatedAt == default)                // never saved — nothing to delete in the database
            Categories.Remove(row);
        else if (await RunAsync(() => _expenses.DeleteCategoryAsync(row.Id)))
            Categories.Remove(row);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var value = new DatevSettings
        {
            DebtorMode = DebtorMode,
            CollectiveDebtorAccount = Clean(CollectiveDebtor),
            CollectiveCreditorAccount = Clean(CollectiveCreditor),
            InputTaxMode = InputTaxMode,
            TaxKeyInput19 = Clean(TaxKey19),
            TaxKeyInput7 = Clean(TaxKey7),
            ExportPayments = ExportPayments,
            Skr03 = Accounts(false),
            Skr04 = Accounts(true),
        };
        // Copies the rows into domain objects at this moment, so the save below works on a fixed
        // list.
        var categories = Categories.Select(c => new ExpenseCategory
        {
            Id = c.Id, CreatedAt = c.CreatedAt, Name = c.Name, AccountSkr03 = c.AccountSkr03,
            AccountSkr04 = c.AccountSkr04, DefaultVatRate = c.DefaultVatRate, IsActive = c.IsActive,
        }).ToList();

        // The pattern `is var s03` always matches, so this returns the cleaned SKR03 value when
        // skr04 is false and the SKR04 value otherwise. First throws if no row has the key, which
        // is why the keys must match those added in LoadAsync.
        string? Account(string key, bool skr04) =>
            Clean(this.Accounts.First(a => a.Key == key).Skr03 is var s03 && !skr04 ? s03
                : this.Accounts.First(a => a.Key == key).Skr04);

        // The local name hides the Accounts property, which is why the rows are reached through
        // this.Accounts.
        RevenueAccounts Accounts(bool skr04) => new()
        {
            Standard19 = Account("Standard19", skr04)!,
            Standard7 = Account("Standard7", skr04)!,
            Standard0 = Account("Standard0", skr04)!,
            Kleinunternehmer = Account("Kleinunternehmer", skr04),
            ReverseCharge = Account("ReverseCharge", skr04),
            TaxFree = Account("TaxFree", skr04),
            Bank = Account("Bank", skr04)!,
            Cash = Account("Cash", skr04)!,
        };

        // Settings are saved before categories, and the reload happens only if both calls succeed.
        if (await RunAsync(async () =>
        {
            await _closing.SaveDatevSettingsAsync(value);
            await _expenses.SaveCategoriesAsync(categories);
        }, Strings.Datev_Saved))
            await LoadAsync();                       // fresh values and database ids; no notice
    }

    /// <summary>
    /// Blank input becomes null, and other input is trimmed: "  8400 " becomes "8400", and "   "
    /// becomes null.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
