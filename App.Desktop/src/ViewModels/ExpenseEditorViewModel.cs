/*
 * Edits a single expense, either one already stored or a new one drafted from a file or an inbox
 * file. LoadAsync fills the supplier, category and project lists, picks the expense and calls
 * Show. Show copies it into the bound properties and rebuilds one amount row per VAT rate; the
 * _loading flag is set around this so change handlers ignore loaded values. Apply copies the form
 * back into the same Expense object, and SaveAsync checks it for duplicates, saves it with the
 * pending file and moves an inbox file aside. Every amount row's Changed event recomputes the
 * total text.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using App.Core.Domain;
using App.Core.Licensing;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>
/// Edits one expense: file, supplier with suggestions, amounts per tax rate, category, payment and
/// project. Saving warns about a possible duplicate first.
/// </summary>
public sealed partial class ExpenseEditorViewModel(
    ExpenseService expenses,
    ProjectService projects,
    IFeatureGate features,
    UndoService undo,
    DialogService dialogs) : EditorViewModel
{
    /// <summary>
    /// Taken once when the type is first used; formats money and the duplicate message.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// The object being edited: Apply writes the form into it, and an e-invoice read after a file
    /// drop replaces it.
    /// </summary>
    private Expense _expense = new();
    /// <summary>The file that is archived on save; null keeps the stored one.</summary>
    private string? _newFile;
    /// <summary>The inbox file this expense is taken from; moved aside after saving.</summary>
    private string? _inboxFile;
    /// <summary>
    /// True while LoadAsync or Show sets fields, so OnSupplierChanged does not start a category
    /// lookup for a loaded supplier.
    /// </summary>
    private bool _loading;

    public ObservableCollection<string> Suppliers { get; } = [];
    public ObservableCollection<ExpenseCategory> Categories { get; } = [];
    public ObservableCollection<ExpenseAmountRow> Amounts { get; } = [];
    public ObservableCollection<ProjectChoice> Projects { get; } = [];
    public IReadOnlyList<Option<PaymentMethod>> MethodOptions => Options.PaymentMethods;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(CanDelete))]
    public partial bool IsNew { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit), nameof(CanDelete))]
    public partial bool IsLocked { get; private set; }

    [ObservableProperty] public partial string Supplier { get; set; } = "";
    [ObservableProperty] public partial string? DocumentNumber { get; set; }
    [ObservableProperty] public partial DateTime? Date { get; set; }
    [ObservableProperty] public partial DateTime? ServiceDate { get; set; }
    [ObservableProperty] public partial Guid? CategoryId { get; set; }
    [ObservableProperty] public partial DateTime? PaidOn { get; set; }
    [ObservableProperty] public partial PaymentMethod? Method { get; set; }
    [ObservableProperty] public partial string? Note { get; set; }
    [ObservableProperty] public partial Guid? ProjectId { get; set; }
    /// <summary>
    /// Set from the feature gate; when false, the project list stays empty.
    /// </summary>
    [ObservableProperty] public partial bool ShowProjects { get; private set; }
    [ObservableProperty] public partial string FileText { get; private set; } = "";
    [ObservableProperty] public partial bool HasFile { get; private set; }
    [ObservableProperty] public partial string TotalText { get; private set; } = "";

    /// <summary>Where the values came from, or why the file could not be read as an e-invoice.</summary>
    [ObservableProperty] public partial string? Notice { get; private set; }

    public string Title => IsNew ? Strings.Expense_NewTitle : Strings.Expense_EditTitle;
    public bool CanEdit => !IsLocked;
    public bool CanDelete => !IsNew && !IsLocked;

    /// <summary>True once the expense was saved or deleted.</summary>
    public bool Saved { get; private set; }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// Loads the stored expense, or starts a new one from <paramref name="file"/> or
    /// <paramref name="inboxFile"/> (an e-invoice fills the fields) for the given project.
    /// </summary>
    public async Task LoadAsync(Guid? id, string? file, string? inboxFile, Guid? projectId)
    {
        // The finally block resets the flag even when a service call throws.
        _loading = true;
        try
        {
            Suppliers.Clear();
            foreach (var supplier in await expenses.SuppliersAsync())
                Suppliers.Add(supplier);

            // Inactive categories are listed as well, so an old expense still shows its own.
            Categories.Clear();
            // includeInactive is true whenever an id is given, even if no stored expense is then
            // found and a new draft is started.
            foreach (var category in await expenses.ListCategoriesAsync(includeInactive: id is not null))
                Categories.Add(category);

            ShowProjects = features.IsEnabled(ProductFeature.Projects);
            Projects.Clear();
            if (ShowProjects)
            {
                // The first choice has a null id, for an expense without a project.
                Projects.Add(new ProjectChoice(null, Strings.Project_None));
                foreach (var project in await projects.ListAsync())
                    Projects.Add(new ProjectChoice(project.Id, project.Number + " · " + project.Name, project.CustomerId, project.SiteText));
            }

            Notice = null;
            // An id with no stored expense falls through to a new draft.
            if (id is { } existing && await expenses.GetAsync(existing) is { } stored)
            {
                _expense = stored;
                // For a stored expense, a given file replaces its stored one on save.
                _newFile = file;
                IsNew = false;
            }
            else
            {
                _inboxFile = inboxFile;
                // file takes precedence over inboxFile; only the inbox file is remembered for
                // moving aside after saving.
                var draft = await expenses.DraftFromFileAsync(file ?? inboxFile);
                _expense = draft.Expense;
                // A project already set by the draft is kept; projectId only fills an empty one.
                _expense.ProjectId ??= projectId;
                _newFile = draft.FilePath;
                IsNew = true;
                // A reading error wins over the e-invoice notice; a plain file leaves no notice.
                Notice = draft.EInvoiceError ?? (_expense.FromEInvoice ? Strings.Expense_ReadFromEInvoice : null);
            }

            Show(_expense);
            // The lock is checked after Show, and its notice replaces any notice set above; a
            // locked expense cannot be edited, saved or deleted here.
            IsLocked = _expense.MonthClosingId is not null;
            if (IsLocked)
                Notice = Strings.Expense_LockedInfo;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>Puts the values of <paramref name="expense"/> into the fields.</summary>
    private void Show(Expense expense)
    {
        Supplier = expense.Supplier;
        DocumentNumber = expense.DocumentNumber;
        // A default date shows today; the other dates show empty when null.
        Date = expense.Date == default ? DateTime.Today : expense.Date.ToDateTime(TimeOnly.MinValue);
        ServiceDate = expense.ServiceDate?.ToDateTime(TimeOnly.MinValue);
        CategoryId = expense.CategoryId;
        PaidOn = expense.PaidOn?.ToDateTime(TimeOnly.MinValue);
        Method = expense.PaymentMethod;
        Note = expense.Note;
        ProjectId = expense.ProjectId;

        // One row for each usual rate, plus any other rate the expense carries.
        foreach (var row in Amounts)
            row.Changed -= OnAmountChanged;
        // The old rows were detached from OnAmountChanged just above, so edits to discarded rows
        // no longer reach UpdateTotal.
        Amounts.Clear();
        // Usual rates and the expense's own rates are merged without repeats, highest first; if
        // the usual rates were 20 and 10 and the expense also had 5, the rows would be 20, 10, 5.
        var rates = Options.VatRates.Select(o => o.Value)
            .Concat(expense.Amounts.Select(a => a.VatRate))
            .Distinct()
            .OrderByDescending(r => r);
        foreach (var rate in rates)
        {
            var row = new ExpenseAmountRow(rate);
            // Only the first amount with a given rate is loaded into the row; rows without an
            // amount keep their initial values.
            if (expense.Amounts.FirstOrDefault(a => a.VatRate == rate) is { } amount)
                row.Load(amount.Net, amount.Tax);
            row.Changed += OnAmountChanged;
            Amounts.Add(row);
        }

        ShowFile();
        UpdateTotal();
    }

    private void ShowFile()
    {
        // A newly chosen file wins; otherwise the original file name is shown, then the stored
        // file name, and a null name shows the no-file text.
        var name = _newFile is not null ? Path.GetFileName(_newFile) : _expense.OriginalFileName ?? _expense.FileName;
        HasFile = name is not null;
        FileText = name ?? Strings.Expense_NoFile;
    }

    private void OnAmountChanged(object? sender, EventArgs e) => UpdateTotal();

    private void UpdateTotal()
    {
        // Both sums run over every row, filled or not.
        var gross = Amounts.Sum(a => a.Gross);
        var tax = Amounts.Sum(a => a.Tax);
        TotalText = string.Format(Culture, "{0}: {1} ({2} {3})", Strings.Expense_Total, Money(gross),
            Strings.Expense_Col_Tax, Money(tax));
    }

    /// <summary>
    /// The category of the supplier's last expense is suggested when none is chosen yet.
    /// </summary>
    partial void OnSupplierChanged(string value)
    {
        // A lookup starts only outside loading, with no category chosen and a supplier that is not
        // blank; it is not awaited.
        if (!_loading && CategoryId is null && !string.IsNullOrWhiteSpace(value))
            _ = SuggestCategoryAsync(value);
    }

    private async Task SuggestCategoryAsync(string supplier)
    {
        try
        {
            var category = await expenses.LastCategoryOfAsync(supplier);
            // Checked again after the await, because the user may have chosen a category or typed
            // another supplier meanwhile; a stale suggestion is dropped.
            if (CategoryId is null && category is not null && Supplier == supplier)
                CategoryId = category;
        }
        catch (Exception ex)
        {
            // The suggestion is optional, so a failure is only logged.
            Log.Warning(ex, "Category suggestion failed");
        }
    }

    /// <summary>Takes <paramref name="file"/> as the expense's file (dropped onto the window).</summary>
    public void UseFile(string file) => _ = UseFileAsync(file);

    private async Task UseFileAsync(string file)
    {
        // Earlier messages are cleared before any check, and a locked expense ignores the file.
        ClearMessages();
        if (IsLocked)
            return;
        if (!File.Exists(file) || !ExpenseService.IsAllowed(file))
        {
            ShowErrors([Strings.Expenses_FileNotSupported]);
            return;
        }

        // The file is accepted before it is read, so it stays chosen even if reading it fails.
        _newFile = file;
        ShowFile();
        // A new expense with nothing entered yet takes the values from an e-invoice.
        if (IsNew && string.IsNullOrWhiteSpace(Supplier) && Amounts.All(a => a.Gross == 0m))
        {
            try
            {
                var draft = await expenses.DraftFromFileAsync(file);
                if (draft.Expense.FromEInvoice)
                {
                    // The draft takes over the current Id and the project chosen in the form, so
                    // replacing _expense keeps both.
                    draft.Expense.Id = _expense.Id;
                    draft.Expense.ProjectId = ProjectId;
                    _expense = draft.Expense;
                    // Set around Show so the supplier from the e-invoice does not start a category
                    // lookup.
                    _loading = true;
                    try
                    {
                        Show(_expense);
                    }
                    finally
                    {
                        _loading = false;
                    }
                    Notice = Strings.Expense_ReadFromEInvoice;
                }
                else
                {
                    // A file that is not an e-invoice shows the reading error, or clears the
                    // notice when there is none.
                    Notice = draft.EInvoiceError;
                }
            }
            catch (Exception ex)
            {
                // Only logged; the file chosen above stays in place.
                Log.Warning(ex, "Reading {File} failed", Path.GetFileName(file));
            }
        }
    }

    [RelayCommand]
    private void ChooseFile()
    {
        if (dialogs.OpenFile(DialogService.ReceiptFilter, Strings.Expense_ChooseFile) is { } file)
            UseFile(file);
    }

    [RelayCommand]
    private void OpenFile()
    {
        // A newly chosen file wins over the stored one; nothing opens when there is no path or the
        // file is missing.
        var path = _newFile ?? expenses.GetFilePath(_expense);
        if (path is not null && File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Copies the fields into the expense that is saved.</summary>
    private void Apply()
    {
        _expense.Supplier = Supplier ?? "";
        _expense.DocumentNumber = DocumentNumber;
        // An empty date field becomes default DateOnly.
        _expense.Date = Date is { } date ? DateOnly.FromDateTime(date) : default;
        _expense.ServiceDate = ServiceDate is { } service ? DateOnly.FromDateTime(service) : null;
        _expense.CategoryId = CategoryId;
        _expense.PaidOn = PaidOn is { } paid ? DateOnly.FromDateTime(paid) : null;
        _expense.PaymentMethod = Method;
        _expense.Note = Note;
        _expense.ProjectId = ProjectId;
        // Every row is written, including rows never filled.
        _expense.Amounts = Amounts
            .Select(a => new ExpenseAmount { VatRate = a.Rate, Net = a.Net, Tax = a.Tax })
            .ToList();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsLocked)
            return;
        // Pending edits in a focused input reach the properties before Apply copies them.
        BindingFlush.AllWindows();
        Apply();

        // Same supplier and number, or the same file content, is asked about before saving.
        var duplicates = await expenses.FindDuplicatesAsync(_expense, _newFile);
        if (duplicates.Count > 0)
        {
            // Only the first duplicate found is shown in the question.
            var first = duplicates[0];
            var message = Strings.Expense_DuplicateMessage + Environment.NewLine + Environment.NewLine +
                string.Format(Culture, "{0:dd.MM.yyyy} · {1} · {2} · {3}", first.Date, first.Supplier,
                    first.DocumentNumber, Money(first.Gross));
            // Declining returns without saving and leaves the editor open.
            if (!await dialogs.ConfirmAsync(Strings.Expense_DuplicateTitle, message, Strings.Expense_SaveAnyway))
                return;
        }

        // On failure RunAsync has already shown the errors, and the editor stays open.
        if (!await RunAsync(() => expenses.SaveAsync(_expense, _newFile)))
            return;

        // The inbox file is moved only after a successful save, and only if it still exists.
        if (_inboxFile is not null && File.Exists(_inboxFile))
        {
            try
            {
                ExpenseService.MarkInboxFileDone(_inboxFile);
            }
            catch (IOException ex)
            {
                // The file stays in the inbox; its checksum keeps it out of the list anyway.
                Log.Warning(ex, "Moving inbox file {File} failed", Path.GetFileName(_inboxFile));
            }
        }

        // Saved tells the caller to reload before the window is asked to close.
        Saved = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Checked here as well, because the command can run without the button state being
        // consulted.
        if (!CanDelete)
            return;
        var id = _expense.Id;
        // The deletion is handed to the undo service with the actual delete as a callback.
        await undo.DeleteAsync(id, Strings.Undo_ExpenseDeleted, () => expenses.DeleteAsync(id));
        Saved = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Group and decimal separators come from the current culture: 1234.5 gives "1,234.50 €" with a
    /// comma grouping culture and "1.234,50 €" with a dot grouping one.
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0.00 €", Culture);
}
