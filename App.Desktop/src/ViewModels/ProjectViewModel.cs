/*
 * Backs the project editor. It loads a stored project, or starts a new one dated today with a
 * number from PeekNumberAsync. It binds the editable core fields and shows figures, linked offers
 * and invoices, receipts, photos and appointments. LoadAsync fills the fields and then calls
 * RefreshAsync, which rebuilds every figure and list from the service's project detail. Saving,
 * linking, unlinking and returning from the child editor windows all end in RefreshAsync, so the
 * outcome follows the stored records. Commands that file something under the project first pass
 * through EnsureSavedAsync, and undo notifications reload the appointment list.
 */
using App.Core.Domain;
using App.Core.Resources;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using App.Desktop.Views.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Core.Projects;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;

namespace App.Desktop.ViewModels;

/// <summary>Project editor: core data plus its linked offers/invoices and
/// receipts, and the cost-versus-revenue outcome.</summary>
public sealed partial class ProjectViewModel : EditorViewModel
{
    private readonly ProjectService _service;
    private readonly CustomerService _customers;
    private readonly DocumentService _documents;
    private readonly AppointmentService _appointments;
    private readonly UndoService _undo;
    private readonly IServiceProvider _services;
    /// <summary>
    /// The entity being edited. Bound fields are copied into it only in SaveCoreAsync, which then
    /// replaces it with the project the service returns.
    /// </summary>
    private Project _project = new();

    public ProjectViewModel(ProjectService service, CustomerService customers,
        DocumentService documents, AppointmentService appointments, UndoService undo, IServiceProvider services)
    {
        _service = service;
        _customers = customers;
        _documents = documents;
        _appointments = appointments;
        _undo = undo;
        _services = services;
        // Resolved from the provider instead of being a constructor parameter. RefreshAsync loads
        // it for this project's id.
        Photos = services.GetRequiredService<PhotosViewModel>();
        // The first option carries a null value and stands for automatic status. The rest are one
        // per entry of ProjectRules.ManualStatuses, so ManualStatus starts on automatic.
        StatusOptions = [new Option<ProjectStatus?>(null, Strings.ProjectStatus_Automatic),
            .. ProjectRules.ManualStatuses.Select(s => new Option<ProjectStatus?>(s, ProjectTexts.Status(s)))];
        ManualStatus = StatusOptions[0];
        // A deleted appointment leaves the list at once and comes back on undo; the weak handler
        // lets the view model be collected although the undo service lives longer.
        System.Windows.WeakEventManager<UndoService, EventArgs>.AddHandler(undo, nameof(UndoService.Changed), OnUndoChanged);
    }

    /// <summary>
    /// A new project has no stored id to query, so only existing projects reload their appointments
    /// when the undo service changes.
    /// </summary>
    private async void OnUndoChanged(object? sender, EventArgs e)
    {
        if (!IsNew) await LoadAppointmentsAsync();
    }

    /// <summary>
    /// Filled in one step by ReplaceAll in LoadAsync.
    /// </summary>
    public BulkObservableCollection<CustomerListItem> Customers { get; } = new();

    public ObservableCollection<ProjectDocumentItem> Documents { get; } = new();

    public ObservableCollection<ProjectExpenseItem> Expenses { get; } = new();

    public IReadOnlyList<Option<ProjectStatus?>> StatusOptions { get; }

    /// <summary>
    /// Set to false when LoadAsync finds the project or after the first successful save. It never
    /// returns to true except through another LoadAsync.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(IsExisting))]
    public partial bool IsNew { get; private set; } = true;
    public bool IsExisting => !IsNew;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))]
    public partial string Number { get; private set; } = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))] private string? _name = "";
    [ObservableProperty] private CustomerListItem? _selectedCustomer;
    /// <summary>
    /// Fire-and-forget: the suggestion task is discarded, so changing the customer does not wait
    /// for the lookup.
    /// </summary>
    partial void OnSelectedCustomerChanged(CustomerListItem? value) => _ = UpdateSiteSuggestionsAsync(value);
    [ObservableProperty] private string? _siteText;
    [ObservableProperty] private DateOnly? _startDate;
    [ObservableProperty] private DateOnly? _plannedEnd;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private Option<ProjectStatus?>? _manualStatus;

    /// <summary>
    /// Filled by UpdateSiteSuggestionsAsync from the selected customer's addresses, each formatted
    /// as "street, postal code city".
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> SiteSuggestions { get; } = new();

    // Figures — computed by ProjectFigures, refreshed after linked documents change.
    [ObservableProperty] public partial string StatusText { get; private set; } = "";
    [ObservableProperty] public partial App.Desktop.Views.Controls.StatusKind StatusKind { get; private set; }
    [ObservableProperty] public partial string CustomerLine { get; private set; } = "";
    [ObservableProperty] public partial string OrderText { get; private set; } = "–";
    [ObservableProperty] public partial string? OrderHint { get; private set; }
    [ObservableProperty] public partial string RevenueText { get; private set; } = "–";
    [ObservableProperty] public partial string? RevenueHint { get; private set; }
    [ObservableProperty] public partial double Progress { get; private set; }
    [ObservableProperty] public partial string CostText { get; private set; } = "–";
    [ObservableProperty] public partial string? CostHint { get; private set; }
    [ObservableProperty] public partial string MarginText { get; private set; } = "–";
    [ObservableProperty] public partial string? MarginHint { get; private set; }
    [ObservableProperty] public partial bool IsLoss { get; private set; }
    [ObservableProperty] public partial string OpenText { get; private set; } = "–";
    [ObservableProperty] public partial bool HasOpen { get; private set; }

    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private ProjectDocumentItem? _selectedDocument;
    [ObservableProperty] private ProjectExpenseItem? _selectedExpense;

    /// <summary>
    /// These are plain computed properties, so collection changes alone do not notify. RefreshAsync
    /// raises PropertyChanged for them after rebuilding the lists.
    /// </summary>
    public bool HasNoDocuments => Documents.Count == 0;
    public bool HasNoExpenses => Expenses.Count == 0;

    /// <summary>Jobsite photos, filed against the project.</summary>
    public PhotosViewModel Photos { get; }

    public ObservableCollection<CalendarItem> Appointments { get; } = new();
    public bool HasNoAppointments => Appointments.Count == 0;

    /// <summary>
    /// For an existing project, Number 17 and Name "Roof" give "17 · Roof".
    /// </summary>
    public string Title => IsNew ? Strings.Project_NewTitle : $"{Number} · {Name}";

    public event EventHandler? CloseRequested;

    /// <summary>
    /// A null id and an id the service cannot find are treated alike and both start a new project.
    /// </summary>
    public async Task LoadAsync(Guid? id)
    {
        Project? project = null;
        if (id is { } existing)
            project = await _service.GetAsync(existing);
        if (project != null)
        {
            _project = project;
            IsNew = false;
            Number = project.Number;
        }
        else
        {
            _project = new Project { StartDate = DateOnly.FromDateTime(DateTime.Today) };
            IsNew = true;
            Number = await _service.PeekNumberAsync();
        }
        Name = _project.Name;
        // The project's own customer stays listed even when locked. A missing customer, or no
        // customer at all, leaves the selection empty.
        Customers.ReplaceAll((await _customers.ListAsync(includeLocked: true)).Where(c => !c.IsLocked || c.Id == _project.CustomerId));
        SelectedCustomer = Customers.FirstOrDefault(c => c.Id == _project.CustomerId);
        SiteText = _project.SiteText;
        StartDate = _project.StartDate;
        PlannedEnd = _project.PlannedEnd;
        Description = _project.Description;
        Notes = _project.Notes;
        // A stored status that matches no option, or a null one, falls back to the automatic
        // entry.
        ManualStatus = StatusOptions.FirstOrDefault(o => o.Value == _project.ManualStatus) ?? StatusOptions[0];
        // Existing projects open on tab 0, the same tab SaveCoreAsync switches to after a
        // project's first save.
        SelectedTab = IsNew ? 4 : 0; // a new project should start at Grunddaten
        await RefreshAsync();
        // Comes after every editable field has been set, so the loaded values form the baseline
        // that CurrentState is compared with.
        RememberSavedState();
    }

    /// <summary>Recomputes the figures from the linked records. Cheap enough to
    /// run after any edit, so the outcome never shows numbers from an older state.</summary>
    public async Task RefreshAsync()
    {
        // Without a stored detail, only the status, its kind and the customer line are reset. The
        // other figures and the lists keep whatever they held before.
        if (IsNew || await _service.GetDetailAsync(_project.Id) is not { } detail)
        {
            StatusText = ProjectTexts.Status(default(ProjectStatus));
            StatusKind = StatusKind.Neutral;
            CustomerLine = Strings.Project_NewHint;
            return;
        }

        StatusText = ProjectTexts.Status(detail.Status);
        StatusKind = Options.ProjectStatusKind(detail.Status); // active green, closed neutral
        // Blank parts are skipped, so a project with a site but no customer shows just the site,
        // with no separator.
        CustomerLine = string.Join("  ·  ", new[] { detail.CustomerName, detail.Project.SiteText }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        var f = detail.Figures;
        // A zero order shows a dash. The hint then says there is no order; with an order but zero
        // planned cost it says there is no costing; otherwise it shows the planned margin.
        OrderText = f.OrderNet == 0 ? "–" : ProjectTexts.MoneyShort(f.OrderNet);
        OrderHint = f.OrderNet == 0 ? Strings.Project_NoOrder
            : f.PlannedCostNet == 0 ? Strings.Project_NoCosting
            : string.Format(ProjectTexts.Culture, Strings.Project_PlannedMargin,
                ProjectTexts.MoneyShort(f.PlannedMarginNet));

        RevenueText = ProjectTexts.MoneyShort(f.RevenueNet);
        // A null InvoicedPercent gives no hint and an empty bar. The bar is clamped, so 130
        // percent invoiced fills it to 100 while the hint still reads 130.
        RevenueHint = f.InvoicedPercent is { } pct
            ? string.Format(ProjectTexts.Culture, Strings.Project_InvoicedOfOrder, pct) : null;
        Progress = (double)Math.Clamp(f.InvoicedPercent ?? 0, 0, 100);

        CostText = ProjectTexts.MoneyShort(f.CostNet);
        CostHint = string.Format(ProjectTexts.Culture, Strings.Project_ReceiptsCount, detail.Expenses.Count);

        MarginText = ProjectTexts.MoneyShort(f.MarginNet);
        // A null MarginPercent, which the hint's text ties to there being no revenue, shows that
        // text instead of a percentage.
        MarginHint = f.MarginPercent is { } margin
            ? string.Format(ProjectTexts.Culture, Strings.Project_MarginPercent, margin)
            : Strings.Projects_MarginNoRevenue;
        IsLoss = f.MarginNet < 0;

        OpenText = ProjectTexts.MoneyShort(f.OpenGross);
        // Only a positive open gross amount counts as open; zero or a negative balance does not.
        HasOpen = f.OpenGross > 0;

        // Both lists are rebuilt from scratch on every refresh, with new item objects built from
        // the detail rows.
        Documents.Clear();
        foreach (var d in detail.Documents)
            Documents.Add(new ProjectDocumentItem(d));

        Expenses.Clear();
        foreach (var e in detail.Expenses)
            Expenses.Add(new ProjectExpenseItem(e));

        // Photos and appointments are reloaded here too, so every caller of RefreshAsync refreshes
        // them as well.
        await Photos.LoadAsync(PhotoOwner.Project, _project.Id);
        await LoadAppointmentsAsync();
        OnPropertyChanged(nameof(HasNoDocuments));
        OnPropertyChanged(nameof(HasNoExpenses));
    }

    private async Task LoadAppointmentsAsync()
    {
        // This project's jobsite dates, without those waiting for their deletion.
        var items = (await _appointments.ForProjectAsync(_project.Id)).Where(i => !_undo.IsPending(i.Appointment.Id)).ToList();
        // Team members are fetched only when there is at least one appointment to build.
        var members = items.Count > 0 ? await _appointments.ListMembersAsync(includeInactive: false) : Array.Empty<TeamMember>();
        Appointments.Clear();
        foreach (var item in items)
            Appointments.Add(CalendarItem.Create(item, members, 0, 0, 0, 1, 1));
        OnPropertyChanged(nameof(HasNoAppointments));
    }

    private async Task UpdateSiteSuggestionsAsync(CustomerListItem? item)
    {
        // Cleared first, so a null selection or a customer that cannot be found leaves the list
        // empty.
        SiteSuggestions.Clear();
        if (item is null || await _customers.GetAsync(item.Id) is not { } customer)
            return;

        foreach (var address in customer.SiteAddresses)
            SiteSuggestions.Add($"{address.Address.Street}, {address.Address.PostalCode} {address.Address.City}");
        // The billing address is offered only when the customer has no site addresses and its
        // street is not blank.
        if (SiteSuggestions.Count == 0 && !string.IsNullOrWhiteSpace(customer.BillingAddress.Street))
            SiteSuggestions.Add($"{customer.BillingAddress.Street}, {customer.BillingAddress.PostalCode} {customer.BillingAddress.City}");
    }

    /// <summary>
    /// Records the customer by id and the status by its value rather than as list objects, so
    /// reloading the lists does not by itself change the state.
    /// </summary>
    protected override string CurrentState() => StateOf(new
    {
        Name, CustomerId = SelectedCustomer?.Id, SiteText, StartDate, PlannedEnd,
        Description, Notes, ManualStatus = ManualStatus?.Value
    });

    [RelayCommand]
    private async Task SaveAsync() => await SaveCoreAsync();

    private async Task<bool> SaveCoreAsync()
    {
        // Runs before any bound property is read into the entity.
        BindingFlush.AllWindows();
        _project.Name = Name ?? "";
        _project.CustomerId = SelectedCustomer?.Id;
        _project.SiteText = SiteText;
        // A blank start date is stored as today, and a null name as an empty string.
        _project.StartDate = StartDate ?? DateOnly.FromDateTime(DateTime.Today);
        _project.PlannedEnd = PlannedEnd;
        _project.Description = Description;
        _project.Notes = Notes;
        _project.ManualStatus = ManualStatus?.Value;

        Project? saved = null;
        // On failure the editor switches to tab 4 and returns false. IsNew, Number and the saved
        // baseline stay as they were, while _project already holds the copied values.
        if (!await RunAsync(async () => saved = await _service.SaveAsync(_project)))
        {
            SelectedTab = 4;
            return false;
        }
        _project = saved!;
        // Captured before IsNew is cleared, so only a project's first save moves the editor to tab
        // 0.
        var wasNew = IsNew;
        IsNew = false;
        Number = _project.Number;
        // The baseline is taken before the refresh, since RefreshAsync changes only figures and
        // lists, not the fields CurrentState reads.
        RememberSavedState();
        await RefreshAsync();
        if (wasNew)
            SelectedTab = 0;
        return true;
    }

    /// <summary>Documents are filed under a stored project, so the record must
    /// exist before one can be linked.</summary>
    private async Task<bool> EnsureSavedAsync() => !IsNew && !HasUnsavedChanges || await SaveCoreAsync();

    // --------------------------------------------------------- offers and invoices

    [RelayCommand]
    private Task NewOfferAsync() => NewDocumentAsync(DocumentType.Offer);

    [RelayCommand]
    private Task NewInvoiceAsync() => NewDocumentAsync(DocumentType.Invoice);

    private async Task NewDocumentAsync(DocumentType type)
    {
        if (!await EnsureSavedAsync()) return;
        // The draft is created already linked to this project before its editor window opens.
        var draft = await _documents.CreateDraftAsync(type, projectId: _project.Id);
        DocumentEditorWindow.Open(_services, draft.Id);
        // Coming back here happens both when the new document gets cancelled and
        // when it gets saved — the figures have to be recomputed either way.
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task OpenDocumentAsync(ProjectDocumentItem? item)
    {
        // Falls back to the selected row when the command has no parameter.
        item ??= SelectedDocument;
        if (item is null) return;
        DocumentEditorWindow.Open(_services, item.Row.Id);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task AssignDocumentsAsync()
    {
        if (!await EnsureSavedAsync()) return;
        // Candidates are the service's unassigned records for the selected customer's id, which
        // may be null.
        var candidates = await _service.UnassignedAsync(SelectedCustomer?.Id);
        // Invoices are labelled by their kind and other documents by their type. A document
        // without a number shows the draft text, and blank detail parts are skipped.
        var items = candidates.Documents.Select(d => new PickItem(d.Id,
            $"{(d.Type == DocumentType.Invoice ? Options.KindLabel(d.Kind) : Options.Label(Options.DocumentTypes, d.Type))} {d.Number ?? Strings.DocStatus_Draft}",
            string.Join("  ·  ", new[] { d.Date.ToString("dd.MM.yyyy", ProjectTexts.Culture), d.CustomerName, d.Subject, ProjectTexts.Money(d.GrossTotal) }
                .Where(s => !string.IsNullOrWhiteSpace(s))))).ToList();

        var picked = PickItemsWindow.Ask(Strings.Project_AssignDocuments, Strings.Project_AssignDocuments_Hint, items);
        // A cancelled dialog or an empty selection changes nothing.
        if (picked is null || picked.Count == 0) return;
        // Links are made one document at a time, followed by a single refresh at the end.
        foreach (var documentId in picked)
            await _service.AssignDocumentAsync(documentId, _project.Id);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RemoveDocumentAsync(ProjectDocumentItem? item)
    {
        item ??= SelectedDocument;
        if (item is null) return;
        // Unlinking only: the offer keeps its number and simply stops belonging here.
        await _service.AssignDocumentAsync(item.Row.Id, null);
        await RefreshAsync();
    }

    // ------------------------------------------------------------------ receipts

    [RelayCommand]
    private async Task NewExpenseAsync()
    {
        if (!await EnsureSavedAsync()) return;
        // The figures are recomputed only when the receipt editor reports true.
        if (await ExpenseEditorWindow.OpenAsync(_services, null, projectId: _project.Id))
            await RefreshAsync();
    }

    /// <summary>A scheduled jobsite date, inside this project only.</summary>
    [RelayCommand]
    private async Task NewAppointmentAsync()
    {
        // The && short-circuits, so the appointment window does not open when the project could
        // not be saved.
        if (await EnsureSavedAsync() && AppointmentWindow.OpenNew(_services, DateOnly.FromDateTime(DateTime.Today), projectId: _project.Id))
            await RefreshAsync();
    }

    [RelayCommand]
    private async Task OpenAppointmentAsync(CalendarItem? item)
    {
        // Unlike documents and receipts, there is no fallback to a selected row; a null item does
        // nothing.
        if (item is not null && AppointmentWindow.Open(_services, item.Appointment.Id))
            await RefreshAsync();
    }

    [RelayCommand]
    private async Task OpenExpenseAsync(ProjectExpenseItem? item)
    {
        item ??= SelectedExpense;
        if (item is not null && await ExpenseEditorWindow.OpenAsync(_services, item.Item.Id))
            await RefreshAsync();
    }

    [RelayCommand]
    private async Task AssignExpensesAsync()
    {
        if (!await EnsureSavedAsync()) return;
        var candidates = await _service.UnassignedAsync(SelectedCustomer?.Id);
        // Receipts are labelled by supplier, with date, document number and gross amount as
        // details.
        var items = candidates.Expenses.Select(e => new PickItem(e.Id, e.Supplier,
            string.Join("  ·  ", new[] { e.Date.ToString("dd.MM.yyyy", ProjectTexts.Culture), e.DocumentNumber, ProjectTexts.Money(e.Gross) }
                .Where(s => !string.IsNullOrWhiteSpace(s))))).ToList();

        var picked = PickItemsWindow.Ask(Strings.Project_AssignExpenses, Strings.Project_AssignExpenses_Hint, items);
        if (picked is null || picked.Count == 0) return;
        foreach (var expenseId in picked)
            await _service.AssignExpenseAsync(expenseId, _project.Id);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RemoveExpenseAsync(ProjectExpenseItem? item)
    {
        item ??= SelectedExpense;
        // Locked receipts stay linked; the command silently does nothing for them.
        if (item?.Item is null || item.Item.IsLocked) return;
        await _service.AssignExpenseAsync(item.Item.Id, null);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // A project that was never stored has nothing to delete, so the editor just closes.
        if (IsNew)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Linked records decide, not the user — a project with offers behind it
        // must not just lose the numbering.
        if (Documents.Count > 0 || Expenses.Count > 0)
        {
            ShowErrors(new[] { Messages.Project_DeleteNotAllowed });
            return;
        }
        var id = _project.Id;
        // Deletion goes through the undo service with a message naming the project. The actual
        // service delete is handed over as a callback.
        await _undo.DeleteAsync(id, string.Format(ProjectTexts.Culture, Strings.Undo_ProjectDeleted, Name), () => _service.DeleteAsync(id));
        // Marks the current fields as saved before the editor closes.
        RememberSavedState();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Returning true lets the editor close. Unchanged projects, and new ones with a blank name,
    /// close without saving; otherwise the result of the save decides.
    /// </summary>
    public async Task<bool> SaveBeforeCloseAsync()
    {
        if (!HasUnsavedChanges || (IsNew && string.IsNullOrWhiteSpace(Name)))
            return true;
        return await SaveCoreAsync();
    }
}
