/*
 * Holds the editable state of the company profile for a desktop form. LoadAsync copies the stored
 * profile, its small-business flag, its logo path and its bank accounts (with formatted IBANs)
 * into bindable properties and rows. SaveAsync writes the rows and flag back into the profile,
 * trims text and saves it through RunAsync. The logo commands change the profile's logo file and
 * save at once. After loading and saving, UpdateMissing rebuilds the text that lists the fields
 * the validator still requires for invoices.
 */
using System.Collections.ObjectModel;

using App.Core.Domain;
using App.Core.Validation;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

public sealed partial class CompanyProfileEditorViewModel : EditorViewModel
{
    private readonly CompanyProfileService _service;
    private readonly DialogService         _dialogs;

    public CompanyProfileEditorViewModel(CompanyProfileService service, DialogService dialogs)
    {
        _service  = service;
        _dialogs  = dialogs;
        // Profile and BankAccounts are never null, so bindings see empty values until LoadAsync
        // replaces them.
        Profile   = new CompanyProfile();
        BankAccounts = [];
    }

    [ObservableProperty]
    public partial CompanyProfile Profile { get; private set; }

    [ObservableProperty]
    public partial string? LogoPath { get; private set; }

    [ObservableProperty]
    public partial bool IsKleinunternehmer { get; set; }

    [ObservableProperty]
    public partial string? MissingForInvoicesText { get; private set; }

    public ObservableCollection<BankAccountRow> BankAccounts { get; }

    public IReadOnlyList<Option<ChartOfAccounts>> ChartOptions => Options.ChartsOfAccounts;
    public IReadOnlyList<Option<TaxationMethod>>   TaxationOptions => Options.TaxationMethods;
    public IReadOnlyList<Option<int>>              MonthOptions => Options.Months;

    /// <summary>
    /// Plain auto-property without change notification, set only at the end of a successful
    /// LoadAsync.
    /// </summary>
    public bool IsLoaded { get; private set; }

    public async Task LoadAsync()
    {
        var profile = await _service.GetAsync();
        Profile = profile;
        IsKleinunternehmer = profile.IsKleinunternehmer;
        LogoPath = _service.GetLogoPath(profile);

        // Clearing first keeps repeated loads from duplicating rows.
        BankAccounts.Clear();
        foreach (var bank in profile.BankAccounts)
            BankAccounts.Add(new BankAccountRow
            {
                Id       = bank.Id,
                BankName = bank.BankName,
                Iban     = Iban.Format(bank.Iban),
                Bic      = bank.Bic,
                IsDefault = bank.IsDefault,
            });

        UpdateMissing();
        IsLoaded = true;
        ClearMessages();
        // PrimaryBankAccount is not generated as observable, so its change is raised by hand after
        // the rows are replaced.
        OnPropertyChanged(nameof(PrimaryBankAccount));
    }

    /// <summary>Die erste Bankverbindung.</summary>
    public BankAccountRow PrimaryBankAccount
    {
        get
        {
            // The getter has a side effect: with no rows it adds a blank default row, so it always
            // returns a row. A blank row like this is dropped again by SaveAsync.
            if (BankAccounts.Count == 0)
                BankAccounts.Add(new BankAccountRow { IsDefault = true });
            return BankAccounts[0];
        }
    }

    [RelayCommand]
    public async Task<bool> SaveAsync()
    {
        BindingFlush.AllWindows();

        Profile.IsKleinunternehmer = IsKleinunternehmer;
        // A row is kept if any of IBAN, bank name or BIC is non-blank, so a row of only spaces is
        // dropped. The IBAN is copied as the row holds it, while the bank name and BIC go through
        // Trim.
        Profile.BankAccounts = [.. BankAccounts
            .Where(b => !string.IsNullOrWhiteSpace(b.Iban)
                     || !string.IsNullOrWhiteSpace(b.BankName)
                     || !string.IsNullOrWhiteSpace(b.Bic))
            .Select(b => new BankAccount
            {
                Id        = b.Id,
                BankName  = Trim(b.BankName),
                Iban      = b.Iban,
                Bic       = Trim(b.Bic),
                IsDefault = b.IsDefault,
            })];

        Profile.Name = Profile.Name.Trim();

        // UpdateMissing runs whether the save succeeded or not, and the caller gets RunAsync's
        // result.
        var ok = await RunAsync(() => _service.SaveAsync(Profile), Strings.Common_Saved);
        UpdateMissing();
        return ok;
    }

    [RelayCommand]
    private async Task ChooseLogoAsync()
    {
        var file = _dialogs.OpenFile(DialogService.ImageFilter, Strings.Company_ChooseLogo);
        if (file is null) return;

        await RunAsync(async () =>
        {
            Profile.LogoFileName = _service.ImportLogo(file);
            LogoPath = null;          // FileStream-Cache invalidieren – das Logo liegt jetzt woanders
            LogoPath = _service.GetLogoPath(Profile);
            // Choosing a logo saves the profile at once, without waiting for SaveAsync.
            await _service.SaveAsync(Profile);
        }, Strings.Common_Saved);
    }

    [RelayCommand]
    private async Task RemoveLogoAsync()
    {
        Profile.LogoFileName = null;
        LogoPath = null;
        await RunAsync(() => _service.SaveAsync(Profile), Strings.Common_Saved);
    }

    [RelayCommand]
    private void AddBankAccount()
        => BankAccounts.Add(new BankAccountRow { IsDefault = BankAccounts.Count == 0 });

    [RelayCommand]
    private void RemoveBankAccount(BankAccountRow? row)
    {
        if (row is not null) BankAccounts.Remove(row);
    }

    [RelayCommand]
    private void MakeDefault(BankAccountRow? row)
    {
        // After this, only the given row is the default. If row is null or not in the list, no row
        // stays the default.
        foreach (var bank in BankAccounts)
            bank.IsDefault = ReferenceEquals(bank, row);
    }

    private void UpdateMissing()
    {
        var missing = CompanyProfileValidator.MissingForInvoices(Profile);
        MissingForInvoicesText = missing.Count == 0
            ? null
            : string.Format(Strings.Company_MissingForInvoices, string.Join(", ", missing));
    }

    /// <summary>
    /// Blank input becomes null, so "  " gives null and " ABC " gives "ABC".
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>Formular-Zeile einer Betriebsstätte.</summary>
public sealed partial class SiteAddressRow : ObservableObject
{
    /// <summary>
    /// Each new row gets a fresh Guid unless an initializer sets one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    [ObservableProperty] public partial string Label      { get; set; } = "";
    [ObservableProperty] public partial string Street     { get; set; } = "";
    [ObservableProperty] public partial string PostalCode { get; set; } = "";
    [ObservableProperty] public partial string City       { get; set; } = "";
}
