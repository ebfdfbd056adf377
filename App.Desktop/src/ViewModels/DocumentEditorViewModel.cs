/*
 * Loads one document into bindable header fields and line rows, and writes them back into the same
 * Document instance through BuildDocument whenever it saves, recalculates or takes a state
 * snapshot. The _loading flag keeps the change hooks quiet while fields are set in code: customer
 * defaults, renumbering and recalculation all wait. After loading, one recalculation runs and the
 * state is remembered. Header, line and row edits then funnel into Recalculate, which rebuilds the
 * totals and costing texts from the built document. A 250 ms timer debounces the catalogue search,
 * and a 60 s timer saves drafts quietly.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows.Threading;
using App.Core.Calculation;
using App.Core.Documents;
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
/// The document editor: header, lines with catalogue search and text templates, totals and
/// costing of one document. A draft is edited and saved; a finalized document is shown read-only
/// and carries the follow-up jobs (see the Jobs part).
/// </summary>
public sealed partial class DocumentEditorViewModel : EditorViewModel
{
    /// <summary>
    /// Read once when the type is initialized, so Money and Percent keep the culture that was
    /// current then, even if CurrentCulture changes later.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    private readonly DocumentService _documents;
    private readonly CustomerService _customers;
    private readonly ProjectService _projects;
    private readonly CatalogService _catalog;
    private readonly TextTemplateService _templates;
    private readonly UnitService _units;
    private readonly CompanyProfileService _company;
    private readonly DialogService _dialogs;
    private readonly UndoService _undo;
    private readonly ILicenseGate _license;
    private readonly IFeatureGate _features;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Debounce timer: each query change restarts it, and its Tick stops it before searching, so a
    /// pause in typing causes one search.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Started by LoadAsync only for drafts. It is stopped for finalized documents and by
    /// StopTimers.
    /// </summary>
    private readonly DispatcherTimer _autoSaveTimer = new() { Interval = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// BuildDocument writes the form into this instance in place rather than into a copy, so after
    /// any save or recalculation it holds the edited state.
    /// </summary>
    private Document _document = new();
    /// <summary>
    /// Full record of the selected customer, used for the site list and the buyer-reference check
    /// in FormatHint; null when no customer is chosen.
    /// </summary>
    private Customer? _customer;
    /// <summary>
    /// Units that each row's UnitLookup searches by name; reloaded on every LoadAsync.
    /// </summary>
    private IReadOnlyList<Unit> _unitList = [];
    /// <summary>
    /// While true, Recalculate returns early, OnLinesChanged skips renumbering and the customer and
    /// project hooks ignore changes.
    /// </summary>
    private bool _loading;
    /// <summary>Set once the draft is deleted, so nothing saves it back.</summary>
    private bool _deleted;

    public DocumentEditorViewModel(DocumentService documents, CustomerService customers, ProjectService projects,
        CatalogService catalog, TextTemplateService templates, UnitService units, CompanyProfileService company,
        DialogService dialogs, UndoService undo, ILicenseGate license, IFeatureGate features, IServiceProvider services)
    {
        _documents = documents;
        _customers = customers;
        _projects = projects;
        _catalog = catalog;
        _templates = templates;
        _units = units;
        _company = company;
        _dialogs = dialogs;
        _undo = undo;
        _license = license;
        _features = features;
        _services = services;

        // Wires each row added to Lines to OnLineChanged, so edits inside a row also trigger
        // recalculation.
        Lines.CollectionChanged += OnLinesChanged;
        _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await SearchCatalogAsync(); };
        // A running job saves for itself; the timer stays out of its way.
        _autoSaveTimer.Tick += async (_, _) => { if (!IsBusy) await SaveQuietlyAsync(); };
    }

    // --- Events and state for the window ------------------------------------------------

    /// <summary>The window closes itself on this.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Another document (copy, revision, invoice …) is to be shown in this window.</summary>
    public event EventHandler<Guid>? OpenOtherRequested;

    /// <summary>True once anything was stored, so the caller reloads its list.</summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// LoadAsync expands the header only for a draft that has no customer yet.
    /// </summary>
    [ObservableProperty] public partial bool IsHeaderExpanded { get; set; }

    [ObservableProperty] public partial string Title { get; private set; } = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReadOnly))]
    public partial bool IsDraft { get; private set; }

    public bool IsReadOnly => !IsDraft;

    /// <summary>Read-only, integrity and correction notes shown above the header.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasInfo))]
    public partial string? InfoText { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasIntegrityWarning))]
    public partial string? IntegrityWarning { get; private set; }
    public bool HasInfo => InfoText is not null;
    public bool HasIntegrityWarning => IntegrityWarning is not null;

    /// <summary>
    /// These read _document directly and raise no change of their own; LoadAsync raises a change
    /// for all properties once a document is loaded.
    /// </summary>
    public bool IsOffer => _document.Type == DocumentType.Offer;
    public bool IsInvoice => _document.Type == DocumentType.Invoice;
    public bool ShowValidUntil => IsOffer;
    public bool ShowFormat => _document.IsInvoiceLike;

    // --- Header --------------------------------------------------------------------------

    public BulkObservableCollection<CustomerListItem> Customers { get; } = new();
    /// <summary>
    /// Index 0 is always the "no project" entry, whose Id is null.
    /// </summary>
    public BulkObservableCollection<ProjectChoice> Projects { get; } = new();
    /// <summary>
    /// Formatted site addresses of the current customer, refilled by FillSites after loading and
    /// after a customer change.
    /// </summary>
    public BulkObservableCollection<string> Sites { get; } = new();
    public BulkObservableCollection<TextTemplate> IntroTemplates { get; } = new();
    public BulkObservableCollection<TextTemplate> ClosingTemplates { get; } = new();

    public IReadOnlyList<Option<TaxCase>> TaxCases => Options.TaxCases;
    public IReadOnlyList<Option<InvoiceFormat>> Formats => Options.InvoiceFormats;
    public IReadOnlyList<Option<LineKind>> LineKinds => Options.LineKinds;
    public IReadOnlyList<Option<LineItemType>> ItemTypes => Options.LineItemTypes;
    public IReadOnlyList<Option<decimal>> VatRates => Options.VatRates;

    /// <summary>
    /// Outside loading, setting this on a draft fetches the customer's defaults through
    /// OnSelectedCustomerChanged.
    /// </summary>
    [ObservableProperty] public partial CustomerListItem? SelectedCustomer { get; set; }
    [ObservableProperty] public partial ProjectChoice? SelectedProject { get; set; }
    /// <summary>
    /// A null date becomes today when the document is built.
    /// </summary>
    [ObservableProperty] public partial DateTime? Date { get; set; }
    [ObservableProperty] public partial DateTime? ServiceDate { get; set; }
    /// <summary>
    /// Chooses which one is stored: the single ServiceDate or the PeriodFrom/PeriodTo range.
    /// BuildDocument clears the other.
    /// </summary>
    [ObservableProperty] public partial bool UsePeriod { get; set; }
    [ObservableProperty] public partial DateTime? PeriodFrom { get; set; }
    [ObservableProperty] public partial DateTime? PeriodTo { get; set; }
    [ObservableProperty] public partial DateTime? ValidUntil { get; set; }
    [ObservableProperty] public partial string Subject { get; set; } = "";
    [ObservableProperty] public partial string? SiteText { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormatHint))]
    public partial TaxCase TaxCase { get; set; }
    [ObservableProperty] public partial int PaymentTermDays { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormatHint))]
    public partial InvoiceFormat InvoiceFormat { get; set; }
    [ObservableProperty] public partial int? CashDiscountDays { get; set; }
    [ObservableProperty] public partial decimal? CashDiscountPercent { get; set; }
    [ObservableProperty] public partial decimal DocumentDiscountPercent { get; set; }
    [ObservableProperty] public partial bool ShowLaborCosts35a { get; set; }
    [ObservableProperty] public partial bool ShowRetentionNotice { get; set; }
    [ObservableProperty] public partial bool ShowExemptionCertificate { get; set; }
    [ObservableProperty] public partial string IntroText { get; set; } = "";
    [ObservableProperty] public partial string ClosingText { get; set; } = "";

    /// <summary>What the chosen format means, or that an XRechnung lacks the Leitweg-ID.</summary>
    public string FormatHint => InvoiceFormat switch
    {
        InvoiceFormat.XRechnung when string.IsNullOrWhiteSpace(_customer?.BuyerReference) => Strings.Doc_Format_XRechnung_Missing,
        InvoiceFormat.XRechnung => Strings.Doc_Format_XRechnung_Hint,
        InvoiceFormat.Zugferd => Strings.Doc_Format_Zugferd_Hint,
        _ => Strings.Doc_Format_Pdf_Hint,
    };

    // --- Lines ---------------------------------------------------------------------------

    public ObservableCollection<DocumentLineRow> Lines { get; } = new();

    /// <summary>
    /// Anchor for Insert, source of the default VAT rate, and the target of the remove, move,
    /// duplicate and take-off commands.
    /// </summary>
    [ObservableProperty] public partial DocumentLineRow? SelectedLine { get; set; }

    // --- Catalogue search ----------------------------------------------------------------

    [ObservableProperty] public partial string CatalogQuery { get; set; } = "";
    /// <summary>
    /// Holds at most 12 matches, filled by SearchCatalogAsync.
    /// </summary>
    public ObservableCollection<CatalogSuggestion> CatalogMatches { get; } = new();
    [ObservableProperty] public partial bool IsCatalogOpen { get; set; }

    // --- Totals and costing --------------------------------------------------------------

    [ObservableProperty] public partial string NetText { get; private set; } = "";
    [ObservableProperty] public partial string? DiscountText { get; private set; }
    /// <summary>
    /// One entry per VAT rate in the calculator's breakdown.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<string> VatLines { get; private set; } = [];
    [ObservableProperty] public partial string GrossText { get; private set; } = "";
    [ObservableProperty] public partial string? Labor35aText { get; private set; }
    [ObservableProperty] public partial string? DeductionsText { get; private set; }
    [ObservableProperty] public partial string? RemainingText { get; private set; }

    /// <summary>
    /// Switching this on is checked against the feature gate in OnShowCostingChanged.
    /// </summary>
    [ObservableProperty] public partial bool ShowCosting { get; set; }
    public ObservableCollection<CostingLine> CostingLines { get; } = new();
    [ObservableProperty] public partial string? LinesWithoutCostText { get; private set; }
    [ObservableProperty] public partial string MarginText { get; private set; } = "";

    // --- Loading and saving --------------------------------------------------------------

    public async Task LoadAsync(Guid id)
    {
        // Set before any property is assigned, so the hooks fired during loading do nothing. The
        // finally block resets it even when loading throws.
        _loading = true;
        try
        {
            ClearMessages();
            // Resets the deleted flag, so a reused editor can save the newly loaded draft.
            _deleted = false;
            // An unknown id throws here; the finally block still clears _loading.
            _document = await _documents.GetAsync(id) ?? throw new InvalidOperationException($"Document {id} not found");
            _unitList = await _units.ListAsync();

            var customers = await _customers.ListAsync(includeLocked: true);
            // Locked customers are hidden except the document's own, so a document whose customer
            // is now locked still shows that customer.
            Customers.ReplaceAll(customers.Where(c => !c.IsLocked || c.Id == _document.CustomerId));
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == _document.CustomerId);
            // The list item lacks site addresses and the buyer reference, so the full customer is
            // fetched.
            _customer = _document.CustomerId is { } customerId ? await _customers.GetAsync(customerId) : null;
            FillSites();

            var projects = await _projects.ListAsync();
            // Each project entry carries its customer and site, which OnSelectedProjectChanged can
            // copy into an empty header.
            Projects.ReplaceAll([new ProjectChoice(null, Strings.Project_None),
                .. projects.Select(p => new ProjectChoice(p.Id, p.Number + " · " + p.Name, p.CustomerId, p.SiteText))]);
            // A document without a project, or with one not in the list, falls back to the "no
            // project" entry.
            SelectedProject = Projects.FirstOrDefault(p => p.Id == _document.ProjectId) ?? Projects[0];

            var templates = await _templates.ListAsync();
            // Offers draw on their own introduction and closing template areas; every other type
            // uses the general ones.
            var offer = _document.Type == DocumentType.Offer;
            IntroTemplates.ReplaceAll(templates.Where(t => t.Area == (offer ? TextTemplateArea.OfferIntroduction : TextTemplateArea.Introduction)));
            ClosingTemplates.ReplaceAll(templates.Where(t => t.Area == (offer ? TextTemplateArea.OfferClosing : TextTemplateArea.Closing)));

            // The header fields are filled while _loading is set, so OnTaxCaseChanged and similar
            // hooks reach Recalculate and return at once.
            ReadHeader(_document);
            Lines.Clear();
            // Rows are added in Position order. CollectionChanged still subscribes each row's
            // Changed event, because only renumbering and recalculation depend on _loading.
            foreach (var line in _document.Lines.OrderBy(l => l.Position))
                Lines.Add(Attach(DocumentLineRow.From(line)));
            SelectedLine = Lines.FirstOrDefault();

            IsDraft = !_document.IsFinalized;
            Title = $"{Options.DocumentTitle(_document)} {_document.Number ?? Strings.DocStatus_Draft}";
            // A draft shows a note only when it corrects another document. A finalized document
            // shows the read-only notice, with its own variant for invoices.
            InfoText = IsDraft
                ? (_document.CorrectionOfId is null ? null : Strings.Doc_CorrectionDraftTitle + ": " + Strings.Doc_CorrectionDraftInfo)
                : (_document.Type == DocumentType.Invoice ? Strings.Doc_ReadOnlyInfo_Invoice : Strings.Doc_ReadOnlyInfo);
            // The || short-circuits, so integrity is verified only for finalized documents and a
            // draft never calls VerifyIntegrityAsync.
            IntegrityWarning = IsDraft || await _documents.VerifyIntegrityAsync(id) ? null : Strings.Doc_IntegrityWarning;
            IsHeaderExpanded = IsDraft && _document.CustomerId is null;
            // Clearing the query fires OnCatalogQueryChanged, which stops the search timer and
            // empties the matches.
            CatalogQuery = "";
            IsCatalogOpen = false;
        }
        finally
        {
            _loading = false;
        }
        // Runs after _loading is cleared, so the totals are computed once from the fully filled
        // form.
        Recalculate();
        RememberSavedState();
        // Every computed flag and label (menu entries, IsOffer, …) follows the new document.
        OnPropertyChanged(string.Empty);
        // Only drafts are autosaved. Loading a finalized document into the same editor stops the
        // timer.
        if (IsDraft) _autoSaveTimer.Start();
        else _autoSaveTimer.Stop();
    }

    private void ReadHeader(Document d)
    {
        // DateOnly values become midnight DateTimes for the date pickers; ToDate drops the time
        // again.
        Date = d.Date.ToDateTime(TimeOnly.MinValue);
        ServiceDate = d.ServiceDate?.ToDateTime(TimeOnly.MinValue);
        // The period mode is on when either end of the range is stored, even if the other end is
        // missing.
        UsePeriod = d.ServicePeriodStart is not null || d.ServicePeriodEnd is not null;
        PeriodFrom = d.ServicePeriodStart?.ToDateTime(TimeOnly.MinValue);
        PeriodTo = d.ServicePeriodEnd?.ToDateTime(TimeOnly.MinValue);
        ValidUntil = d.ValidUntil?.ToDateTime(TimeOnly.MinValue);
        Subject = d.Subject;
        SiteText = d.SiteText;
        TaxCase = d.TaxCase;
        PaymentTermDays = d.PaymentTermDays;
        InvoiceFormat = d.InvoiceFormat;
        CashDiscountDays = d.CashDiscountDays;
        CashDiscountPercent = d.CashDiscountPercent;
        DocumentDiscountPercent = d.DocumentDiscountPercent;
        ShowLaborCosts35a = d.ShowLaborCosts35a;
        ShowRetentionNotice = d.ShowRetentionNotice;
        ShowExemptionCertificate = d.ShowExemptionCertificate;
        IntroText = d.IntroText;
        ClosingText = d.ClosingText;
    }

    /// <summary>The loaded document with the form's header and lines written into it.</summary>
    private Document BuildDocument()
    {
        var d = _document;
        // A finalized document is returned untouched, so form values never reach it. This also
        // makes Recalculate on a finalized document show its stored values.
        if (!IsDraft) return d;
        d.CustomerId = SelectedCustomer?.Id;
        d.ProjectId = SelectedProject?.Id;
        // A cleared date picker saves as today.
        d.Date = DateOnly.FromDateTime(Date ?? DateTime.Today);
        // Only one kind of service date is kept: in period mode ServiceDate is cleared, otherwise
        // both period ends are.
        d.ServiceDate = UsePeriod ? null : ToDate(ServiceDate);
        d.ServicePeriodStart = UsePeriod ? ToDate(PeriodFrom) : null;
        d.ServicePeriodEnd = UsePeriod ? ToDate(PeriodTo) : null;
        d.ValidUntil = ToDate(ValidUntil);
        d.Subject = Subject ?? "";
        // A blank or whitespace-only site is stored as null.
        d.SiteText = string.IsNullOrWhiteSpace(SiteText) ? null : SiteText;
        d.TaxCase = TaxCase;
        d.PaymentTermDays = PaymentTermDays;
        d.InvoiceFormat = InvoiceFormat;
        d.CashDiscountDays = CashDiscountDays;
        d.CashDiscountPercent = CashDiscountPercent;
        d.DocumentDiscountPercent = DocumentDiscountPercent;
        d.ShowLaborCosts35a = ShowLaborCosts35a;
        d.ShowRetentionNotice = ShowRetentionNotice;
        d.ShowExemptionCertificate = ShowExemptionCertificate;
        d.IntroText = IntroText ?? "";
        d.ClosingText = ClosingText ?? "";
        // Positions are made 1..n in list order before the rows are copied out.
        Renumber();
        // The line list is rebuilt from the rows on every call and stamped with the document id.
        d.Lines = Lines.Select(r => r.ToLine(d.Id)).ToList();
        return d;
    }

    private static DateOnly? ToDate(DateTime? value) => value is { } v ? DateOnly.FromDateTime(v) : null;

    /// <summary>
    /// Drafts give a snapshot of the built document. Finalized documents give a constant value, so
    /// they never differ from their saved state.
    /// </summary>
    protected override string CurrentState() => IsDraft ? StateOf(BuildDocument()) : "";

    /// <summary>Saves the draft with messages; used by the explicit save and before every job.</summary>
    private async Task<bool> SaveCoreAsync()
    {
        // Finalized or deleted documents count as success with nothing to save, so a following job
        // can still run.
        if (!IsDraft || _deleted) return true;
        // Runs before BuildDocument reads the form's properties.
        BindingFlush.AllWindows();
        var document = BuildDocument();
        // On failure, Changed and the remembered state stay as they were, and false stops the
        // caller.
        if (!await RunAsync(() => _documents.SaveDraftAsync(document))) return false;
        Changed = true;
        RememberSavedState();
        return true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // SaveCoreAsync also returns true for a finalized document without saving, so the IsDraft
        // check keeps the "saved" message from appearing then.
        if (await SaveCoreAsync() && IsDraft) SuccessMessage = Strings.Common_Saved;
    }

    /// <summary>Saves an edited draft without showing anything; failures are only logged.</summary>
    public async Task SaveQuietlyAsync()
    {
        // Nothing is written when the form matches the last remembered state.
        if (!IsDraft || _deleted || !HasUnsavedChanges) return;
        try
        {
            await _documents.SaveDraftAsync(BuildDocument());
            Changed = true;
            RememberSavedState();
        }
        catch (Exception ex)
        {
            // On failure, RememberSavedState is not reached.
            Log.Warning(ex, "Saving draft {Id} quietly failed", _document.Id);
        }
    }

    /// <summary>
    /// Stops both timers; it does not unhook their Tick handlers.
    /// </summary>
    public void StopTimers()
    {
        _searchTimer.Stop();
        _autoSaveTimer.Stop();
    }

    // --- Header changes ------------------------------------------------------------------

    /// <summary>A new customer brings its defaults: payment term, tax case, notes, format, site.</summary>
    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        // Runs without awaiting. It is ignored during loading and for finalized documents.
        if (!_loading && IsDraft) _ = ApplyCustomerAsync(value);
    }

    private async Task ApplyCustomerAsync(CustomerListItem? value)
    {
        CompanyProfile company;
        try
        {
            // A cleared selection applies defaults for no customer.
            _customer = value is null ? null : await _customers.GetAsync(value.Id);
            company = await _company.GetAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Loading customer defaults failed");
            // If the lookup fails, the header keeps its current values.
            return;
        }
        // The form is built first, so edits already made are in the document before ApplyCustomer
        // overwrites its defaults.
        var document = BuildDocument();
        DocumentFactory.ApplyCustomer(document, company, _customer);
        // Setting _loading around ReadHeader keeps each field's hook from recalculating. One
        // recalculation follows at the end instead.
        _loading = true;
        try { ReadHeader(document); }
        finally { _loading = false; }
        FillSites();
        // FormatHint depends on _customer, which is not an observable property, so its change is
        // raised by hand.
        OnPropertyChanged(nameof(FormatHint));
        Recalculate();
    }

    /// <summary>A project chosen without a customer brings its customer and site along.</summary>
    partial void OnSelectedProjectChanged(ProjectChoice? value)
    {
        if (_loading || !IsDraft || value is null) return;
        // A customer is taken only when none is selected yet. Setting it runs ApplyCustomerAsync
        // through its own hook.
        if (SelectedCustomer is null && value.CustomerId is { } customerId)
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == customerId);
        // The project's site is used only when the site field is still blank.
        if (string.IsNullOrWhiteSpace(SiteText) && !string.IsNullOrWhiteSpace(value.SiteText))
            SiteText = value.SiteText;
    }

    /// <summary>
    /// Each site appears as "Label, Street, PostalCode City". The list is empty when there is no
    /// customer.
    /// </summary>
    private void FillSites() => Sites.ReplaceAll((_customer?.SiteAddresses ?? [])
        .Select(s => $"{s.Label}, {s.Address.Street}, {s.Address.PostalCode} {s.Address.City}"));

    partial void OnDocumentDiscountPercentChanged(decimal value) => Recalculate();
    partial void OnTaxCaseChanged(TaxCase value) => Recalculate();
    partial void OnShowLaborCosts35aChanged(bool value) => Recalculate();

    [RelayCommand]
    private void UseIntroTemplate(TextTemplate? template)
    {
        // Replaces the whole introduction text rather than appending to it.
        if (template is not null && IsDraft) IntroText = template.Text;
    }

    [RelayCommand]
    private void UseClosingTemplate(TextTemplate? template)
    {
        if (template is not null && IsDraft) ClosingText = template.Text;
    }

    // --- Lines ---------------------------------------------------------------------------

    private DocumentLineRow Attach(DocumentLineRow row)
    {
        // Case-insensitive name match against the loaded units; the first match wins, and null
        // means no such unit.
        row.UnitLookup = name => _unitList.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        return row;
    }

    private void OnLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Rows leaving the collection are unhooked and new ones hooked. On a move, the same row is
        // in both lists, so it keeps exactly one handler.
        foreach (DocumentLineRow row in e.OldItems ?? Array.Empty<DocumentLineRow>())
            row.Changed -= OnLineChanged;
        foreach (DocumentLineRow row in e.NewItems ?? Array.Empty<DocumentLineRow>())
            row.Changed += OnLineChanged;
        // Outside loading, every add, remove or move renumbers and recalculates.
        if (!_loading)
        {
            Renumber();
            Recalculate();
        }
    }

    private void OnLineChanged(object? sender, EventArgs e)
    {
        if (!_loading) Recalculate();
    }

    private void Renumber()
    {
        // Assigns only where the value differs, which avoids needless row changes. Example:
        // removing the second of three lines gives the third line position 2.
        for (var i = 0; i < Lines.Count; i++)
            if (Lines[i].Position != i + 1) Lines[i].Position = i + 1;
    }

    /// <summary>Inserts after the selected line (or at the end) and selects the new line.</summary>
    private void Insert(DocumentLineRow row)
    {
        if (!IsDraft) return;
        // Example: with the first line selected (index 0), the new row goes to index 1. With no
        // selection, it goes to the end.
        var index = SelectedLine is { } selected ? Lines.IndexOf(selected) + 1 : Lines.Count;
        Lines.Insert(index, Attach(row));
        SelectedLine = row;
    }

    [RelayCommand]
    private void AddLine() => Insert(new DocumentLineRow { Kind = LineKind.Normal, VatRate = DefaultVatRate() });

    [RelayCommand]
    private void AddTitle() => Insert(new DocumentLineRow { Kind = LineKind.Title, ShortText = Strings.Doc_NewTitleLine, Quantity = 0 });

    [RelayCommand]
    private void AddText() => Insert(new DocumentLineRow { Kind = LineKind.Text, Quantity = 0 });

    /// <summary>A new line takes the rate of the line above it, else the standard rate.</summary>
    private decimal DefaultVatRate() => SelectedLine is { Kind: LineKind.Normal } line ? line.VatRate : 19m;

    [RelayCommand]
    private void DuplicateLine()
    {
        // The copy lands directly below the original. Insert rejects this on finalized documents.
        if (SelectedLine is { } line) Insert(line.Duplicate());
    }

    [RelayCommand]
    private void RemoveLine()
    {
        if (!IsDraft || SelectedLine is not { } line) return;
        var index = Lines.IndexOf(line);
        Lines.Remove(line);
        // The line that moved into the removed place is selected, or the new last line. Example:
        // removing index 2 of three lines selects index 1.
        SelectedLine = Lines.Count == 0 ? null : Lines[Math.Min(index, Lines.Count - 1)];
    }

    [RelayCommand]
    private void MoveUp() => Move(-1);

    [RelayCommand]
    private void MoveDown() => Move(1);

    private void Move(int by)
    {
        if (!IsDraft || SelectedLine is not { } line) return;
        var index = Lines.IndexOf(line);
        var target = index + by;
        // Moving the first line up or the last line down does nothing.
        if (target < 0 || target >= Lines.Count) return;
        // Move raises CollectionChanged, so OnLinesChanged renumbers and recalculates.
        Lines.Move(index, target);
        // Reselecting keeps the moved line as the selection.
        SelectedLine = line;
    }

    /// <summary>The selected line's quantity from a take-off, which may also go into its long text.</summary>
    [RelayCommand]
    private void OpenAufmass()
    {
        if (!IsDraft) return;
        // Only a line with HasAmount can take a take-off quantity; otherwise the user is told to
        // select one.
        if (SelectedLine is not { HasAmount: true } line)
        {
            ShowErrors([Strings.Aufmass_SelectLine]);
            return;
        }
        // A null result means the dialog was cancelled, and the line is left as it was.
        if (Views.AufmassWindow.Ask(line.UnitName) is not { } result) return;
        // The take-off result replaces the quantity rather than adding to it.
        line.Quantity = result.Quantity;
        // Take-off text fills a blank long text, or is appended on a new line after trailing
        // whitespace is trimmed.
        if (result.Text is { } text)
            line.LongText = string.IsNullOrWhiteSpace(line.LongText) ? text : line.LongText.TrimEnd() + "\n" + text;
    }

    // --- Catalogue search ----------------------------------------------------------------

    partial void OnCatalogQueryChanged(string value)
    {
        // Each keystroke restarts the 250 ms wait.
        _searchTimer.Stop();
        // A blank query closes the list at once without a search.
        if (string.IsNullOrWhiteSpace(value))
        {
            CatalogMatches.Clear();
            IsCatalogOpen = false;
            return;
        }
        _searchTimer.Start();
    }

    private async Task SearchCatalogAsync()
    {
        // Captured before the await, so the result can be checked against the query it belongs to.
        var query = CatalogQuery;
        var items = await _catalog.ListAsync(query);
        // A newer keystroke has already started another search.
        if (query != CatalogQuery) return;
        CatalogMatches.Clear();
        // At most the first 12 catalogue items are shown.
        foreach (var item in items.Take(12)) CatalogMatches.Add(new CatalogSuggestion(item));
        // The list opens only when something matched.
        IsCatalogOpen = CatalogMatches.Count > 0;
    }

    /// <summary>Takes the chosen match as a new line; null takes the first match.</summary>
    [RelayCommand]
    public void ChooseCatalogMatch(CatalogSuggestion? match)
    {
        match ??= CatalogMatches.FirstOrDefault();
        // With no matches and no argument, nothing is inserted.
        if (match is null || !IsDraft) return;
        Insert(DocumentLineRow.FromCatalog(match.Item));
        IsCatalogOpen = false;
        // The timer is stopped and the query cleared, which also empties the matches through
        // OnCatalogQueryChanged.
        _searchTimer.Stop();
        CatalogQuery = "";
    }

    // --- Totals and costing --------------------------------------------------------------

    private void Recalculate()
    {
        // While loading, the form is half filled and must not be written into the document.
        if (_loading) return;
        // Each recalculation writes the form into _document.
        var document = BuildDocument();
        var totals = DocumentCalculator.Calculate(document);
        // Lines that may be missing carry their label, so an empty text hides the whole line.
        NetText = Money(totals.NetBeforeDiscount);
        // The discount is shown as a negative amount, and is hidden when it is zero.
        DiscountText = totals.Discount == 0 ? null : $"{Strings.Doc_TotalDiscount}: {Money(-totals.Discount)}";
        // The rate uses "0.##", so 19 prints as "19 %".
        VatLines = totals.Breakdown
            .Select(b => $"{Strings.Doc_VatLine} {b.Rate.ToString("0.##", Culture)} %: {Money(b.Tax)}")
            .ToList();
        GrossText = Money(totals.Gross);
        // The labor-cost line appears only when the calculator returns a value for it.
        Labor35aText = totals.LaborCosts35aGross is { } labor ? $"{Strings.Doc_Labor35a}: {Money(labor)}" : null;
        // Deductions and the remaining amount appear together, and only when something was
        // deducted. Both come from the same DeductedGross check.
        DeductionsText = totals.DeductedGross == 0 ? null : $"{Strings.Doc_TotalDeductions}: {Money(-totals.DeductedGross)}";
        RemainingText = totals.DeductedGross == 0 ? null : $"{Strings.Doc_TotalRemaining}: {Money(totals.RemainingGross)}";

        // The costing is taken from the same built document as the totals.
        var costing = Costing.Calculate(document);
        CostingLines.Clear();
        foreach (var row in costing.Rows)
            CostingLines.Add(new CostingLine(Options.Label(Options.CostKinds, row.Kind), Money(row.Cost), Money(row.Sales),
                Money(row.Margin), Percent(row.MarkupPercent)));
        // The total row always comes last, after one row per cost kind.
        CostingLines.Add(new CostingLine(Strings.Costing_Total, Money(costing.Cost), Money(costing.Sales),
            Money(costing.Margin), Percent(costing.MarkupPercent)));
        MarginText = $"{Strings.Costing_MarginTitle}: {Money(costing.Margin)} ({Percent(costing.MarginPercent)})";
        // Hidden when every line has a cost.
        LinesWithoutCostText = costing.LinesWithoutCost == 0 ? null
            : $"{Strings.Costing_LinesWithoutCost}: {costing.LinesWithoutCost}";
    }

    /// <summary>Costing is a Pro feature: switching it on asks the feature gate first.</summary>
    partial void OnShowCostingChanged(bool value)
    {
        // A non-null reason means the feature is blocked. The flag is reset, and that re-entry
        // with false does nothing.
        if (value && _features.BlockedReason(ProductFeature.Costing) is { } reason)
        {
            ShowCosting = false;
            // The dialog runs without awaiting, so the hook returns at once.
            _ = _dialogs.ShowInfoAsync(Strings.Costing_ProTitle, reason);
        }
    }

    /// <summary>
    /// Grouping and decimal separators follow Culture. Example: 1234.5 prints as 1,234.50 € under
    /// English formats and 1.234,50 € under German ones.
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0.00 €", Culture);

    /// <summary>
    /// At most one decimal, and null shows as a dash. Example: 33.33 prints as "33.3 %".
    /// </summary>
    private static string Percent(decimal? value) => value is { } v ? v.ToString("0.#", Culture) + " %" : "–";
}
