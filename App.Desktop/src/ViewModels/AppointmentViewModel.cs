/*
 * Backs an appointment editor form. LoadAsync fills the pick lists and copies a stored or new
 * appointment into bindable properties. Change handlers then keep the end time, location
 * suggestions and a conflict warning up to date, and commands save, delete, cancel, open a route
 * or turn the appointment into a draft invoice. While _loading is set, the property-changed hooks
 * skip their side effects, so the copies made during loading do not shift times, apply projects or
 * query conflicts; those steps run once at the end of LoadAsync. Build turns the form values into
 * a fresh Appointment, or null when the date or times are unusable, and both saving and conflict
 * checks go through it. CloseRequested reports true after a successful save, a delete or an
 * invoice, and false on cancel.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using App.Core.Calendar;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace App.Desktop.ViewModels;

public sealed partial class AppointmentViewModel : EditorViewModel
{
    /// <summary>
    /// Captured once when the type is first used, so later changes to the current culture do not
    /// affect parsing and formatting here.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
    private readonly AppointmentService _appointmentService;
    private readonly CustomerService _customerService;
    private readonly ProjectService _projectService;
    private readonly DocumentService _documentService;
    private readonly CatalogService _catalogService;
    private readonly UndoService _undo;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Holds the loaded or newly built record; Build copies its identity, creation time and links,
    /// and the time handlers keep its Start and End at the last valid times so a duration can be
    /// derived.
    /// </summary>
    private Appointment _appointment;
    /// <summary>
    /// True while LoadAsync copies values into the properties; the change handlers and
    /// UpdateConflictsAsync check it so they do nothing until the form is complete.
    /// </summary>
    private bool _loading;

    public AppointmentViewModel(AppointmentService service, CustomerService customers, ProjectService projects, DocumentService documents, CatalogService catalog, UndoService undo, IServiceProvider services)
    {
        _appointmentService = service;
        _customerService = customers;
        _projectService = projects;
        _documentService = documents;
        _catalogService = catalog;
        _undo = undo;
        _services = services;
        _appointment = new Appointment();
        Customers = new BulkObservableCollection<CustomerListItem>();
        Projects = new BulkObservableCollection<ProjectChoice>();
        Members = [];
        LocationSuggestions = [];
        // Quarter-hour choices from q=20 to q=87: 20/4=5 and 20%4*15=0 give 05:00, and 87 gives
        // 21:45, for 68 entries in all.
        Times = [.. Enumerable.Range(20, 68).Select(q => $"{q / 4:00}:{q % 4 * 15:00}")];
        Photos = services.GetRequiredService<PhotosViewModel>();
    }

    public BulkObservableCollection<CustomerListItem> Customers { get; }
    public BulkObservableCollection<ProjectChoice> Projects { get; }
    public ObservableCollection<MemberToggle> Members { get; }
    public ObservableCollection<string> LocationSuggestions { get; }
    public IReadOnlyList<string> Times { get; }
    public IReadOnlyList<Option<AppointmentType>> TypeOptions => Options.AppointmentTypes;
    public IReadOnlyList<Option<AppointmentStatus>> StatusOptions => Options.AppointmentStatuses;
    public IReadOnlyList<Option<AppointmentRecurrence>> RecurrenceOptions => Options.AppointmentRecurrences;
    [ObservableProperty] public partial AppointmentRecurrence Recurrence { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowTitle), nameof(IsExisting))] public partial bool IsNew { get; private set; } = true;
    public bool IsExisting => !IsNew;
    public string WindowTitle => IsNew ? Strings.Appointment_NewTitle : Strings.Appointment_EditTitle;

    [ObservableProperty] public partial string Title { get; set; } = "";
    [ObservableProperty] public partial AppointmentType Type { get; set; } = AppointmentType.Work;
    [ObservableProperty] public partial AppointmentStatus Status { get; set; }
    [ObservableProperty] public partial DateOnly? Date { get; set; }
    [ObservableProperty] public partial string StartText { get; set; } = "08:00";
    [ObservableProperty] public partial string EndText { get; set; } = "09:00";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTimes))] public partial bool AllDay { get; set; }
    public bool ShowTimes => !AllDay;
    [ObservableProperty] public partial CustomerListItem SelectedCustomer { get; set; }
    [ObservableProperty] public partial ProjectChoice SelectedProject { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRoute))] public partial string Location { get; set; }
    [ObservableProperty] public partial string Notes { get; set; }
    [ObservableProperty] public partial string Report { get; set; }
    [ObservableProperty] public partial string ConflictText { get; private set; }
    public bool HasMembers => Members.Count > 0;
    public bool CanRoute => !string.IsNullOrWhiteSpace(Location);
    public PhotosViewModel Photos { get; }
    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// With an id the stored appointment is edited; without one, or if GetAsync returns null, a new
    /// one is built on date, starting at start or 08:00 for one hour and assigned to memberId if
    /// given. The pick lists are filled first because the customer and project selections below are
    /// looked up in them.
    /// </summary>
    public async Task LoadAsync(Guid? id, DateOnly date, TimeOnly? start, Guid? memberId, Guid? projectId = null)
    {
        _loading = true;
        Appointment? stored = id is { } existing ? await _appointmentService.GetAsync(existing) : null;
        // The appointment's own project and customer stay listed even when closed or locked, so
        // saving keeps them; a new appointment's own are the given project and its customer.
        var ownProjectId = stored is not null ? stored.ProjectId : projectId;
        var projects = (await _projectService.ListAsync()).Where(p => p.Status is not (ProjectStatus.Completed or ProjectStatus.Cancelled) || p.Id == ownProjectId).ToList();
        var ownCustomerId = stored is not null ? stored.CustomerId : projects.FirstOrDefault(p => p.Id == projectId)?.CustomerId;
        Customers.ReplaceAll((await _customerService.ListAsync(includeLocked: true)).Where(c => !c.IsLocked || c.Id == ownCustomerId));
        // Labels take the form Number · Name; ApplyProject relies on the " · " separator to
        // recover the name for a blank title.
        Projects.ReplaceAll([new ProjectChoice(null, Strings.Project_None), .. projects.Select(p => new ProjectChoice(p.Id, p.Number + " · " + p.Name, p.CustomerId, p.SiteText))]);
        var members = await _appointmentService.ListMembersAsync(true);

        if (stored is not null)
        {
            _appointment = stored;
            IsNew = false;
        }
        else
        {
            var begin = start ?? new TimeOnly(8, 0);
            _appointment = new Appointment { Date = date, Start = begin, End = begin.AddHours(1), ProjectId = projectId, AssigneeIds = memberId is { } member ? [member] : [] };
            IsNew = true;
        }

        var a = _appointment;
        Title = a.Title;
        Type = a.Type;
        Status = a.Status;
        Recurrence = a.Recurrence;
        Date = a.Date;
        StartText = a.Start.ToString("HH:mm", Culture);
        EndText = a.End.ToString("HH:mm", Culture);
        AllDay = a.AllDay;
        // Looked up in the filtered customer list, so a null CustomerId leaves no customer
        // selected.
        SelectedCustomer = Customers.FirstOrDefault(c => a.CustomerId is { } customerId && c.Id == customerId);
        // Projects[0] is always the "none" entry added above, so a missing project falls back to
        // no project.
        SelectedProject = Projects.FirstOrDefault(p => p.Id == a.ProjectId) ?? Projects[0];
        Location = a.Location;
        Notes = a.Notes;
        Report = a.Report;

        Members.Clear();
        // Inactive members are listed only when already assigned, so Build keeps their assignment
        // on save.
        foreach (var member in members.Where(m => m.IsActive || a.AssigneeIds.Contains(m.Id)))
        {
            var toggle = new MemberToggle(member) { IsChecked = a.AssigneeIds.Contains(member.Id) };
            // Each checkbox change rechecks conflicts; the returned task is not awaited.
            toggle.PropertyChanged += (_, _) => UpdateConflictsAsync();
            Members.Add(toggle);
        }
        // HasMembers is computed from Members and has no notification of its own, so it is raised
        // here after the list is rebuilt.
        OnPropertyChanged(nameof(HasMembers));
        _loading = false;

        if (!IsNew) await Photos.LoadAsync(PhotoOwner.Appointment, _appointment.Id);

        // Project defaults run only after _loading is cleared, because OnSelectedProjectChanged
        // skipped them while the project was selected above; existing appointments keep their
        // stored values.
        if (IsNew && projectId.HasValue) ApplyProject(SelectedProject);
        // Runs with _loading cleared, so a blank location can take the first suggestion once a
        // customer is known.
        await UpdateSuggestionsAsync();
        await UpdateConflictsAsync();
        // Called after every loading-time default, so those defaults are part of the remembered
        // state.
        RememberSavedState();
    }

    /// <summary>
    /// The none entry has a null Id and changes nothing. Only empty fields are filled, so a chosen
    /// customer or a typed location or title is kept. Example: the label "P-17 · Roof repair"
    /// splits into two parts and [^1] gives "Roof repair"; a label without the separator is used
    /// whole.
    /// </summary>
    private void ApplyProject(ProjectChoice? project)
    {
        if (project?.Id is null) return;
        if (SelectedCustomer is null && project.CustomerId is { } customerId)
            SelectedCustomer = Customers.FirstOrDefault(x => x.Id == customerId);
        if (string.IsNullOrWhiteSpace(Location) && project.SiteText is { } site) Location = site;
        if (string.IsNullOrWhiteSpace(Title)) Title = project.Label.Split(" · ", 2)[^1];
    }

    /// <summary>
    /// Suggestions come in this order: the project site, each customer site address, then the
    /// billing address when its street is not blank. The first one becomes Location only when a
    /// customer was found, Location is blank and loading is over.
    /// </summary>
    private async Task UpdateSuggestionsAsync()
    {
        LocationSuggestions.Clear();
        if (SelectedProject?.SiteText is { } site) LocationSuggestions.Add(site);
        if (SelectedCustomer is not null && await _customerService.GetAsync(SelectedCustomer.Id) is { } customer)
        {
            foreach (var address in customer.SiteAddresses) LocationSuggestions.Add($"{address.Address.Street}, {address.Address.PostalCode} {address.Address.City}");
            if (!string.IsNullOrWhiteSpace(customer.BillingAddress.Street)) LocationSuggestions.Add($"{customer.BillingAddress.Street}, {customer.BillingAddress.PostalCode} {customer.BillingAddress.City}");
            if (string.IsNullOrWhiteSpace(Location) && !_loading && LocationSuggestions.Count > 0) Location = LocationSuggestions[0];
        }
    }

    /// <summary>
    /// Returns early while loading or when Build fails, leaving any earlier ConflictText in place.
    /// Each conflict becomes "Name (Other title, 10:00–11:00)"; Distinct drops identical entries,
    /// and an empty result clears the text to null.
    /// </summary>
    private async Task UpdateConflictsAsync()
    {
        if (_loading || Build() is not { } appointment) return;
        var conflicts = await _appointmentService.ConflictsAsync(appointment);
        ConflictText = conflicts.Count == 0 ? null : string.Format(Culture, Strings.Appointment_Conflict, string.Join(", ", conflicts.Select(c => $"{Members.FirstOrDefault(m => m.Member.Id == c.MemberId)?.Name} ({c.Other.Title}, {c.Other.Start:HH\\:mm}–{c.Other.End:HH\\:mm})").Distinct()));
    }

    /// <summary>
    /// Accepts "8:30", "08:30", a dotted form such as "8.30" once the dot is replaced, and a bare
    /// hour such as "14" read as 14:00 through %H. Null is treated as empty and fails.
    /// </summary>
    private static bool TryTime(string? text, out TimeOnly time) => TimeOnly.TryParseExact((text ?? "").Trim().Replace('.', ':'), ["H:mm", "HH:mm", "%H"], Culture, DateTimeStyles.None, out time);

    /// <summary>
    /// Returns null when no date is set, or when the appointment is not all-day and either time
    /// fails to parse; all-day uses 00:00 to 23:59 and ignores the text. The result is a new
    /// object, so _appointment itself is not changed here.
    /// </summary>
    private Appointment? Build()
    {
        if (Date is not { } date || (!AllDay && (!TryTime(StartText, out _) || !TryTime(EndText, out _)))) return null;
        // Parsed again because the check above discarded its results; for all-day input these may
        // fail, but their values are not used.
        TryTime(StartText, out var start);
        TryTime(EndText, out var end);
        return new Appointment
        {
            Id = _appointment.Id, CreatedAt = _appointment.CreatedAt, Title = Title ?? "", Type = Type, Status = Status, Date = date,
            Start = AllDay ? TimeOnly.MinValue : start, End = AllDay ? new TimeOnly(23, 59) : end, AllDay = AllDay,
            CustomerId = SelectedCustomer?.Id, ProjectId = SelectedProject?.Id, Location = Location, Notes = Notes, Report = Report,
            AssigneeIds = [.. Members.Where(m => m.IsChecked).Select(m => m.Member.Id)], Recurrence = Recurrence,
            InvoiceId = _appointment.InvoiceId, TemplateInvoiceId = _appointment.TemplateInvoiceId, NextId = _appointment.NextId
        };
    }

    /// <summary>
    /// The snapshot holds the raw StartText and EndText rather than parsed times, and the assignee
    /// ids in Members order.
    /// </summary>
    protected override string CurrentState() => StateOf(new { Title, Type, Status, Recurrence, Date, StartText, EndText, AllDay, CustomerId = SelectedCustomer?.Id, ProjectId = SelectedProject?.Id, Location, Notes, Report, Assignees = Members.Where(m => m.IsChecked).Select(m => m.Member.Id) });

    [RelayCommand]
    private async Task SaveAsync()
    {
        BindingFlush.AllWindows();
        if (Build() is not { } appointment) { ShowErrors([Strings.Appointment_TimeInvalid]); return; }
        // Closes only when RunAsync reports success; otherwise the editor stays open with its
        // values.
        if (await RunAsync(() => _appointmentService.SaveAsync(appointment))) { RememberSavedState(); CloseRequested?.Invoke(this, true); }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        var id = _appointment.Id;
        // Deletion goes through the undo service with a message naming the current title, then the
        // window closes with true.
        await _undo.DeleteAsync(id, string.Format(Culture, Strings.Undo_AppointmentDeleted, Title), () => _appointmentService.DeleteAsync(id));
        RememberSavedState(); CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private async Task CreateInvoiceAsync()
    {
        BindingFlush.AllWindows();
        if (SelectedCustomer is null) { ShowErrors([Strings.Appointment_InvoiceNeedsCustomer]); return; }
        if (Build() is not { } appointment) { ShowErrors([Strings.Appointment_TimeInvalid]); return; }
        // Only the built copy is marked Done; the Status property shown in the form is not
        // changed.
        appointment.Status = AppointmentStatus.Done;
        Guid? invoiceId = null;
        if (!await RunAsync(async () =>
        {
            // Saved first so the draft uses the saved customer and project, and the saved id for
            // linking.
            var saved = await _appointmentService.SaveAsync(appointment);
            var names = Members.Where(m => m.IsChecked).Select(m => m.Name).ToList();
            var draft = await _documentService.CreateDraftAsync(DocumentType.Invoice, saved.CustomerId, InvoiceKind.Standard, saved.ProjectId);
            draft.Subject = saved.Title;
            draft.SiteText = string.IsNullOrWhiteSpace(saved.Location) ? draft.SiteText : saved.Location;
            draft.ServiceDate = saved.Date;
            // Lines come from the template invoice when TemplateInvoiceId is set and that document
            // is found. Otherwise they come from the appointment, the checked member names and an
            // hourly rate taken from the catalog.
            draft.Lines = saved.TemplateInvoiceId is { } templateId && await _documentService.GetAsync(templateId) is { } template
                ? AppointmentBilling.LinesFromTemplate(saved, template.Lines)
                : AppointmentBilling.Lines(saved, names, AppointmentBilling.HourlyRate(await _catalogService.ListAsync(null, false)));
            await _documentService.SaveDraftAsync(draft);
            await _appointmentService.LinkInvoiceAsync(saved.Id, draft.Id);
            invoiceId = draft.Id;
        })) return;
        RememberSavedState();
        CloseRequested?.Invoke(this, true);
        // invoiceId is set only inside the delegate that succeeded, so it has a value here.
        DocumentEditorWindow.Open(_services, invoiceId!.Value);
    }

    [RelayCommand] private void Route() => MapLinks.OpenRoute(Location);
    [RelayCommand] private void Cancel() => CloseRequested?.Invoke(this, false);

    /// <summary>
    /// These change handlers recheck conflicts without awaiting the returned task.
    /// </summary>
    partial void OnDateChanged(DateOnly? value) => UpdateConflictsAsync();

    partial void OnStartTextChanged(string value)
    {
        // Moves the end to keep the previous duration. Example: stored 08:00–09:30 with a new
        // start of 10:15 gives 11:45. Starting at 23:00 with two hours wraps past midnight, so
        // overnight is 1 and the end is clamped to 23:59. No shift happens while loading, when
        // either text is invalid, or when the stored end is not after the stored start.
        if (!_loading && TryTime(value, out var start) && TryTime(EndText, out _) && _appointment.End > _appointment.Start)
        {
            var duration = _appointment.End - _appointment.Start;
            var end = start.Add(duration, out var overnight);
            EndText = (overnight > 0 ? new TimeOnly(23, 59) : end).ToString("HH:mm", Culture);
            // Stored so the next start change measures its duration from these values.
            _appointment.Start = start;
            _appointment.End = overnight > 0 ? new TimeOnly(23, 59) : end;
        }
        UpdateConflictsAsync();
    }

    partial void OnEndTextChanged(string value)
    {
        // Invalid text leaves the last valid End in place for OnStartTextChanged's duration.
        if (!_loading && TryTime(value, out var end)) _appointment.End = end;
        UpdateConflictsAsync();
    }

    partial void OnAllDayChanged(bool value) => UpdateConflictsAsync();
    /// <summary>
    /// Skipped during loading; LoadAsync runs the suggestions and project defaults itself once the
    /// form is filled.
    /// </summary>
    partial void OnSelectedCustomerChanged(CustomerListItem? value) { if (!_loading) UpdateSuggestionsAsync(); }
    partial void OnSelectedProjectChanged(ProjectChoice? value) { if (!_loading) ApplyProject(value); }
}
