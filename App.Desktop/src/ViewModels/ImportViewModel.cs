/*
 * Drives a four-step import wizard (pick file, map columns, review, done) for customers or catalog
 * items, keeping each step's result in fields that the next step reads. ChooseFileAsync loads the
 * file into _table and builds one mapping row per column. NextAsync first turns the chosen mapping
 * into preview rows, then creates the rows that are still ticked. Initialize must set Kind before
 * a file is picked, because column detection, field options and preview building all branch on it.
 * Services are written to only in ImportAsync.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Export.Import;
using App.Export.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace App.Desktop.ViewModels;

/// <summary>
/// Wizard for importing customers or catalog items from an Excel/CSV file: pick the file, map
/// the columns onto fields, review the rows, then import. Nothing is written before the final step.
/// </summary>
public sealed partial class ImportViewModel : EditorViewModel
{
    private readonly CustomerService _customers;
    private readonly CatalogService _catalog;
    private readonly UnitService _units;
    private readonly DialogService _dialogs;

    /// <summary>
    /// Holds the parsed file from step 0. The mapping and preview steps both read it, and
    /// ImportAsync uses its SourceName.
    /// </summary>
    private ImportTable? _table;
    /// <summary>
    /// These preview rows are kept so that ImportAsync can create exactly the items the user left
    /// ticked in the review list.
    /// </summary>
    private IReadOnlyList<ImportPreviewRow<Customer>> _customerRows = Array.Empty<ImportPreviewRow<Customer>>();
    private IReadOnlyList<ImportPreviewRow<CatalogItem>> _catalogRows = Array.Empty<ImportPreviewRow<CatalogItem>>();
    private IReadOnlyList<Unit> _unitList = Array.Empty<Unit>();

    public ImportViewModel(CustomerService customers, CatalogService catalog, UnitService units, DialogService dialogs)
    {
        _customers = customers;
        _catalog = catalog;
        _units = units;
        _dialogs = dialogs;
        Columns = new ObservableCollection<ColumnMappingRow>();
        Preview = new ObservableCollection<ImportPreviewItem>();
    }

    /// <summary>Customers or catalog – one wizard for both.</summary>
    public ImportKind Kind { get; private set; }

    /// <summary>Pick a file (0) → map columns (1) → review (2) → done (3).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyPropertyChangedFor(nameof(IsLastStep))]
    public partial int Step { get; private set; }

    public ObservableCollection<ColumnMappingRow> Columns { get; }
    public ObservableCollection<ImportPreviewItem> Preview { get; }

    public string Title => Kind == ImportKind.Catalog ? Strings.Import_TitleCatalog : Strings.Import_TitleCustomers;
    public string Intro => Kind == ImportKind.Catalog ? Strings.Import_IntroCatalog : Strings.Import_IntroCustomers;

    [ObservableProperty] public partial string FileName { get; private set; }
    [ObservableProperty] public partial string SummaryText { get; private set; } = "";
    [ObservableProperty] public partial string ResultText { get; private set; } = "";

    public bool IsLastStep => Step == 2;

    public bool Imported { get; private set; }

    /// <summary>Raised when the user closes the wizard.</summary>
    public event EventHandler? CloseRequested;

    public void Initialize(ImportKind kind)
    {
        // Title and Intro are computed from Kind, which raises no change events itself, so both
        // are announced by hand here.
        Kind = kind;
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Intro));
    }

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var file = _dialogs.OpenFile(DialogService.ExcelFilter,
            Strings.Import_ChooseFile);
        if (file is null)
        {
            return;             // canceled – stay on this step
        }

        ClearMessages();
        try
        {
            // Parsing runs off the UI thread. Any failure except cancellation is logged and shown
            // as an unreadable-file message, and the wizard stays on step 0.
            _table = await Task.Run(() => ImportFileReader.Read(file));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Import file could not be read");
            ShowErrors([Strings.Import_FileUnreadable]);
            return;
        }

        // A file with headers but no data rows is rejected here so that later steps never work
        // with an empty table.
        if (_table.Rows.Count == 0)
        {
            ShowErrors([Strings.Import_FileEmpty]);
            return;
        }

        FileName = string.Format(Strings.Import_FileInfo, Path.GetFileName(file), _table.Rows.Count);
        BuildColumns();
        Step = 1;
    }

    private void BuildColumns()
    {
        Columns.Clear();
        if (_table == null)
        {
            return;
        }

        // The detector's guesses are indexed by column position, so initial[i] pre-selects the
        // field for header i.
        var initial = Kind == ImportKind.Customers
            ? ColumnDetector.DetectCustomerColumns(_table.Headers).Select(f => (int)f).ToArray()
            : ColumnDetector.DetectCatalogColumns(_table.Headers).Select(f => (int)f).ToArray();
        var options = Kind == ImportKind.Customers ? CustomerFieldOptions : CatalogFieldOptions;

        for (var i = 0; i < _table.Headers.Count; i++)
        {
            // Up to three non-blank sample values come from the first three rows. A 35-character
            // cell is cut to its first 30 characters plus "…".
            var samples = _table.Rows.Take(3)
                .Select(r => ImportFileReader.CellText(r[i]).Trim())
                .Where(s => s.Length > 0)
                .Select(s => s.Length > 30 ? s[..30] + "…" : s);
            // A blank header is shown by its 1-based position, so the third column becomes column
            // 3.
            var header = string.IsNullOrWhiteSpace(_table.Headers[i])
                ? string.Format(Strings.Import_ColumnN, i + 1)
                : _table.Headers[i];

            Columns.Add(new ColumnMappingRow
            {
                Header = header,
                Samples = string.Join(" · ", samples),
                FieldOptions = options,
                Field = initial[i]
            });
        }
    }

    // ---- navigation ------------------------------------------------------

    private bool CanGoBack() => Step > 0 && Step < 3;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        ClearMessages();
        Step--;
    }

    /// <summary>
    /// Next is disabled on step 0, where only choosing a file moves the wizard forward. On step 3
    /// the command runs but NextAsync does nothing.
    /// </summary>
    private bool CanGoNext() => Step > 0;

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextAsync()
    {
        if (Step == 1)
        {
            await BuildPreviewAsync();
        }
        else if (Step == 2)
        {
            await ImportAsync();
        }
    }

    private async Task BuildPreviewAsync()
    {
        if (_table == null)
        {
            return;
        }

        // Each entry is the field chosen for the column at the same index. The check below treats
        // 0 as "not assigned", so the preview is refused when no column is mapped.
        var mapping = Columns.Select(c => c.Field).ToList();
        if (mapping.All(f => f == 0))
        {
            ShowErrors([Strings.Import_NoColumnsAssigned]);
            return;
        }

        Preview.Clear();
        if (Kind == ImportKind.Customers)
        {
            // Existing customer duplicate keys are passed in so the importer can flag clashes in
            // the preview; nothing is written yet.
            var duplicates = await _customers.GetDuplicateKeysAsync();
            _customerRows = CustomerImporter.BuildPreview(
                _table, mapping.Select(f => (CustomerImportField)f).ToList(), duplicates);
            foreach (var row in _customerRows)
            {
                var item = row.Item;
                // Trimming spaces and commas keeps a missing address from showing up as a bare ",
                // ".
                var details = $"{item.BillingAddress.Street}, {item.BillingAddress.PostalCode} {item.BillingAddress.City}"
                    .Trim(' ', ',');
                AddPreview(row.RowNumber, item.DisplayName.Length > 0 ? item.DisplayName : "–", details,
                    row.Errors, row.Warnings, () => row.Include, v => row.Include = v);
            }
        }
        else
        {
            _unitList = await _units.ListAsync();
            // Existing item numbers go into a case-insensitive set, so "a-1" in the file matches a
            // stored "A-1". Empty numbers are left out.
            var existing = (await _catalog.ListAsync(null, true))
                .Select(i => i.Number).Where(n => n.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _catalogRows = CatalogImporter.BuildPreview(
                _table, mapping.Select(f => (CatalogImportField)f).ToList(), _unitList, existing);
            foreach (var row in _catalogRows)
            {
                var item = row.Item;
                // The de-DE culture is fixed here. A price of 1234.5 with VAT 19 renders as
                // "1.234,50 € / unit · 19 %", and a missing unit shows as "?".
                var details = string.Format(CultureInfo.GetCultureInfo("de-DE"),
                    "{0:#,##0.00##} € / {1} · {2:0.##} %", item.SalesPrice, item.Unit?.Name ?? "?", item.VatRate);
                AddPreview(row.RowNumber, (item.Number + " " + item.ShortText).Trim(), details,
                    row.Errors, row.Warnings, () => row.Include, v => row.Include = v);
            }
        }

        UpdateSummary();
        ClearMessages();
        Step = 2;
    }

    private void AddPreview(int rowNumber, string title, string details, IReadOnlyList<string> errors,
        IReadOnlyList<string> warnings, Func<bool> get, Action<bool> set)
    {
        // Errors are listed before warnings, one per line, marked with ✖ and ⚠ respectively.
        var notes = string.Join(Environment.NewLine, errors.Select(e => "✖ " + e).Concat(warnings.Select(w => "⚠ " + w)));
        // The getter and setter delegates bind the item's Include flag straight to the preview
        // row, so ImportAsync sees every tick the user changes.
        var item = new ImportPreviewItem(rowNumber, title, details, notes, errors.Count > 0, get, set);
        // Ticking or unticking a row recomputes the counts in the summary.
        item.IncludeChanged += (_, _) => UpdateSummary();
        Preview.Add(item);
    }

    private void UpdateSummary()
    {
        // For example, 10 rows with 7 ticked and 2 that have errors format as (7, 10, 2).
        var selected = Preview.Count(p => p.Include);
        var hasErrors = Preview.Count(p => p.HasErrors);
        SummaryText = string.Format(Strings.Import_Summary, selected, Preview.Count, hasErrors);
    }

    private async Task ImportAsync()
    {
        var source = _table?.SourceName ?? "";
        var count = 0;
        // If RunAsync returns false, the method returns at once and the wizard stays on the review
        // step. The count is captured inside the lambda so it can be used afterwards.
        if (!await RunAsync(async () =>
            {
                if (Kind == ImportKind.Customers)
                {
                    var toCreate = _customerRows.Where(r => r.Include).Select(r => r.Item).ToList();
                    count = toCreate.Count;
                    if (count > 0)
                    {
                        await _customers.CreateManyAsync(toCreate, source);
                    }
                }
                else
                {
                    var toCreate = _catalogRows.Where(r => r.Include).Select(r => r.Item).ToList();
                    count = toCreate.Count;
                    if (count > 0)
                    {
                        await _catalog.CreateManyAsync(toCreate, source);
                    }
                }
            }))
        {
            return;
        }

        // When no row is ticked, no create call is made and the user stays on step 2 with a
        // message.
        if (count == 0)
        {
            ShowErrors([Strings.Import_NothingSelected]);
            return;
        }

        // Imported lets the caller know that data was written. Step 3 disables Back, so the
        // finished import cannot be revisited.
        Imported = true;
        ResultText = string.Format(Kind == ImportKind.Catalog ? Strings.Import_DoneCatalog : Strings.Import_DoneCustomers,
            count);
        Step = 3;
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    // ---- field options ---------------------------------------------------

    private static readonly IReadOnlyList<Option<int>> CustomerFieldOptions = Enum.GetValues<CustomerImportField>()
        .Select(f => new Option<int>(
            (int)f, ImportTexts.ResourceManager.GetString("Field_" + f) ?? f.ToString()))
        .ToList();

    /// <summary>
    /// Option values are the enum's integer values, which matches the casts in BuildPreviewAsync.
    /// Labels come from resources under "Field_" plus the enum name, falling back to the bare name.
    /// </summary>
    private static readonly IReadOnlyList<Option<int>> CatalogFieldOptions = Enum.GetValues<CatalogImportField>()
        .Select(f => new Option<int>(
            (int)f, ImportTexts.ResourceManager.GetString("Field_" + f) ?? f.ToString()))
        .ToList();
}
