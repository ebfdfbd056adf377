/*
 * Edits one customer for a desktop form: LoadAsync copies the domain customer into bindable
 * properties and a list of editable site rows, and the commands then change those copies.
 * SaveAsync writes Type, InvoiceFormat and the rows back onto Customer before creating or updating
 * it through the customer service. Lock, delete and cancel work on the loaded customer's id, and
 * every command that ends the edit raises CloseRequested. LoadAsync has to run before the
 * commands, because the constructor only sets up a blank customer.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using App.Core.Customers;
using App.Core.Domain;
using App.Core.Resources;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clipboard = System.Windows.Clipboard;

namespace App.Desktop.ViewModels;

/// <summary>
/// Editor for a <see cref="Customer"/>, which may be an existing one or a new one (id null).
/// The site form rows are copies of the domain objects until saving.
/// </summary>
public sealed partial class CustomerEditorViewModel : EditorViewModel
{
    private readonly CustomerService customerService;
    private readonly DocumentService documentService;
    private readonly DialogService dialogService;
    private readonly UndoService undoService;

    public CustomerEditorViewModel(CustomerService service, DocumentService documents,
        DialogService dialogs, UndoService undo)
    {
        customerService = service;
        documentService = documents;
        dialogService = dialogs;
        undoService = undo;
        // A blank customer and an empty summary keep the bindings non-null until LoadAsync runs.
        Customer = new Customer();
        FileSummary = "";
    }

    [ObservableProperty] public partial Customer Customer { get; private set; }
    [NotifyPropertyChangedFor(nameof(IsPrivate), nameof(ShowBuyerReference))]
    [ObservableProperty]
    public partial CustomerType Type { get; set; }
    [NotifyPropertyChangedFor(nameof(ShowBuyerReference))]
    [ObservableProperty]
    public partial InvoiceFormat InvoiceFormat { get; set; }
    [NotifyPropertyChangedFor(nameof(Title), nameof(CanLockOrDelete))]
    [ObservableProperty]
    public partial bool IsNew { get; private set; }
    [ObservableProperty] public partial bool IsLocked { get; private set; }
    [ObservableProperty] public partial string FileSummary { get; private set; }

    /// <summary>The collected site addresses, edited as form rows.</summary>
    public ObservableCollection<SiteAddressRow> Sites { get; } = new();

    public IReadOnlyList<Option<CustomerType>> TypeOptions => Options.CustomerTypes;

    public IReadOnlyList<Option<InvoiceFormat>> FormatOptions => Options.InvoiceFormats;

    public bool IsPrivate => Type == CustomerType.Private;

    /// <summary>
    /// The buyer reference field shows for public-sector customers of any format, and for any
    /// customer when the format is XRechnung.
    /// </summary>
    public bool ShowBuyerReference => Type == CustomerType.PublicSector || InvoiceFormat == InvoiceFormat.XRechnung;

    public bool CanLockOrDelete => !IsNew;

    public string Title => IsNew
        ? Strings.Customer_NewTitle
        : string.Format(Strings.Customer_EditTitle, Customer.Number);

    /// <summary>Fires off with true when the editor should close, and false for a plain cancel.</summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>Loads the customer for editing, or a fresh one when <paramref name="id"/> is null.</summary>
    public async Task LoadAsync(Guid? id)
    {
        // An id that the service cannot find also yields a blank customer, but IsNew stays false
        // because an id was given.
        Customer customer = id == null
            ? new Customer()
            : await customerService.GetAsync(id.Value) ?? new Customer();
        IsNew = id == null;
        Customer = customer;
        // Setting Type runs OnTypeChanged, which may change InvoiceFormat, so the next line sets
        // the format afterwards and has the final say.
        Type = customer.Type;
        InvoiceFormat = IsNew ? Customer.DefaultFormatFor(customer.Type) : customer.PreferredInvoiceFormat;
        IsLocked = customer.IsLocked;
        FileSummary = "";
        if (!IsNew)
        {
            CustomerFileSummary file = await documentService.CustomerFileSummaryAsync(customer.Id);
            // With no documents the summary is the empty-text string; otherwise the amounts use
            // the current culture, so 1234.5 reads "1,234.50 €" under en-US.
            FileSummary = file.Documents == 0
                ? Strings.Customer_FileSummaryEmpty
                : string.Format(Strings.Customer_FileSummary, file.Offers, file.Invoices,
                    file.OpenGross.ToString("#,##0.00 €", CultureInfo.CurrentCulture),
                    file.NetRevenueThisYear.ToString("#,##0.00 €", CultureInfo.CurrentCulture));
        }
        // Rows left over from an earlier load are cleared so they don't pile up.
        Sites.Clear();
        foreach (SiteAddress site in customer.SiteAddresses)
            Sites.Add(new SiteAddressRow
            {
                Id = site.Id, Label = site.Label, Street = site.Address.Street,
                PostalCode = site.Address.PostalCode, City = site.Address.City
            });
        // Runs last, once every value that CurrentState reads has been set from the loaded
        // customer.
        RememberSavedState();
    }

    /// <summary>
    /// A format the user chose by hand is kept; only one still equal to the old type's default
    /// moves to the new type's default.
    /// </summary>
    partial void OnTypeChanged(CustomerType oldValue, CustomerType newValue)
    {
        // Carry a still-default format along when the type changes.
        if (InvoiceFormat == Customer.DefaultFormatFor(oldValue))
            InvoiceFormat = Customer.DefaultFormatFor(newValue);
    }

    /// <summary>
    /// Site row ids are not part of the compared state; only labels and address parts count.
    /// </summary>
    protected override string CurrentState() => StateOf(Customer, Type, InvoiceFormat,
        Sites.Select(s => (s.Label, s.Street, s.PostalCode, s.City)));

    [RelayCommand]
    private void PasteAddress()
    {
        ClearMessages();
        BindingFlush.AllWindows();
        string? text = null;
        // A busy clipboard leaves text null, and parsing goes on with it.
        try { text = Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (System.Runtime.InteropServices.COMException) { /* clipboard busy */ }
        ParsedAddress parsed = AddressParser.Parse(text);
        if (!parsed.FoundAnything)
        {
            ShowErrors([Strings.Customer_PasteNothing]);
            return;
        }
        // Only overwrite fields the clipboard actually provided.
        Customer customer = Customer;
        if (parsed.CompanyName != null)
        {
            customer.CompanyName = parsed.CompanyName;
            // A pasted company name turns a private customer into a business one, which can also
            // move a still-default format through OnTypeChanged.
            if (Type == CustomerType.Private) Type = CustomerType.Business;
        }
        customer.Salutation = parsed.Salutation ?? customer.Salutation;
        customer.FirstName = parsed.FirstName ?? customer.FirstName;
        customer.LastName = parsed.LastName ?? customer.LastName;
        customer.BillingAddress.Street = parsed.Street ?? customer.BillingAddress.Street;
        customer.BillingAddress.PostalCode = parsed.PostalCode ?? customer.BillingAddress.PostalCode;
        customer.BillingAddress.City = parsed.City ?? customer.BillingAddress.City;
        customer.Phone = parsed.Phone ?? customer.Phone;
        customer.Email = parsed.Email ?? customer.Email;
        // The fields changed in place and the Customer reference did not, so the setter raises
        // nothing and the notice has to be sent by hand.
        OnPropertyChanged(nameof(Customer));
        SuccessMessage = Strings.Customer_PasteDone;
    }

    [RelayCommand]
    private void AddSite() => Sites.Add(new SiteAddressRow());

    [RelayCommand]
    private void RemoveSite(SiteAddressRow row)
    {
        if (row != null) Sites.Remove(row);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        BindingFlush.AllWindows();
        Customer.Type = Type;
        Customer.PreferredInvoiceFormat = InvoiceFormat;
        // Replaces the customer's site list with new objects built from the rows, keeping each
        // row's Id.
        Customer.SiteAddresses = Sites.Select(r => new SiteAddress
        {
            Id = r.Id, Label = r.Label,
            Address = new Address { Street = r.Street, PostalCode = r.PostalCode, City = r.City }
        }).ToList();
        if (IsNew)
        {
            // Only new customers are checked for duplicates, and the prompt names only the first
            // match.
            var dupes = await customerService.FindPossibleDuplicatesAsync(Customer);
            if (dupes.Count > 0 && !await dialogService.ConfirmAsync(Strings.Customer_DuplicateTitle,
                    string.Format(Strings.Customer_DuplicateQuestion, dupes[0].DisplayName, dupes[0].Number),
                    Strings.Customer_CreateAnyway))
            {
                // Declining leaves the editor open; the values already copied onto Customer above
                // stay there.
                return;
            }
        }
        // The editor closes only when RunAsync reports success for the create or update.
        if (await RunAsync(() => IsNew ? customerService.CreateAsync(Customer) : customerService.UpdateAsync(Customer)))
            CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private async Task ToggleLockAsync()
    {
        if (IsLocked)
        {
            // Unlocking asks for no confirmation, unlike locking.
            await RunAsync(() => customerService.UnlockAsync(Customer.Id));
            CloseRequested?.Invoke(this, true);
            return;
        }
        if (!await dialogService.ConfirmAsync(Strings.Customer_LockTitle, Strings.Customer_LockQuestion,
                Strings.Customer_Lock))
        {
            return;
        }
        if (await RunAsync(() => customerService.LockAsync(Customer.Id)))
            CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (!await customerService.CanDeleteAsync(Customer.Id))
        {
            ShowErrors([Messages.Customer_DeleteNotAllowed]);
            return;
        }
        // The id goes into a local so the deferred delete uses this customer's id whenever the
        // undo service calls it.
        Guid id = Customer.Id;
        await undoService.DeleteAsync(id, string.Format(Strings.Undo_CustomerDeleted, Customer.DisplayName),
            () => customerService.DeleteAsync(id));
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
