/*
 * Drives a day, week and month calendar. LoadAsync is the single refresh path: it reloads team
 * members, rebuilds the member filter when needed, queries appointments for the visible range, and
 * fills either the time-grid columns or the month cells, then the agenda list. Navigation commands
 * change Anchor and then call LoadAsync themselves. Changes to Mode or MemberFilter, and every
 * Changed event from the undo service, start a load on their own. Members cached by a load are
 * shared with Item, which builds every tile, chip and agenda entry from them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using App.Core.Calendar;
using App.Core.Domain;
using App.Core.Licensing;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

public sealed partial class CalendarViewModel : ObservableObject
{
    /// <summary>Erste und letzte Raster-Stunde.</summary>
    public const int FirstHour = 6;
    /// <summary>
    /// LastHour is the bottom edge of the grid, not a row: 6 to 20 gives 14 hourly rows and a
    /// GridHeight of 14 × 60 × 1 = 840 pixels.
    /// </summary>
    public const int LastHour = 20;

    /// <summary>Pixel pro Minute im Tages-/Wochenraster.</summary>
    public const double PixelsPerMinute = 1d;

    private readonly AppointmentService service;
    private readonly IFeatureGate features;
    private readonly DialogService dialogs;
    private readonly UndoService undo;
    private readonly IServiceProvider services;

    public CalendarViewModel(AppointmentService service, IFeatureGate features, DialogService dialogs, UndoService undo, IServiceProvider services)
    {
        this.service = service;
        this.features = features;
        this.dialogs = dialogs;
        this.undo = undo;
        this.services = services;
        // A deletion, its undo and its commit reload the calendar; the weak handler lets the view
        // model be collected although the undo service lives longer.
        System.Windows.WeakEventManager<UndoService, EventArgs>.AddHandler(undo, nameof(UndoService.Changed), OnUndoChanged);

        // Range(6, 14) yields 6 through 19, so the labels run from 06:00 to 19:00.
        Hours = Enumerable.Range(FirstHour, LastHour - FirstHour).Select(h => $"{h:00}:00").ToList();
        Days = [];
        MonthCells = [];
        Agenda = [];
        MemberFilters = [];
        // (i + 1) % 7 maps i = 0 to DayOfWeek 1 (Monday) and i = 6 to 0 (Sunday), so the names
        // start on Monday.
        WeekdayNames = Enumerable.Range(0, 7)
            .Select(i => Culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)(((i + 1) % 7))))
            .ToList();
    }

    /// <summary>Raster-Beschriftungen links (06:00 … 19:00).</summary>
    public IReadOnlyList<string> Hours { get; }

    /// <summary>Rasterhöhe in Pixeln.</summary>
    public double GridHeight { get; } = (LastHour - FirstHour) * (60 * PixelsPerMinute);

    /// <summary>Spalten der Tages-/Wochenansicht mit Kachel-Layout.</summary>
    public ObservableCollection<CalendarDay> Days { get; }

    /// <summary>Zellen des Monatsgitters.</summary>
    public ObservableCollection<MonthCell> MonthCells { get; }

    /// <summary>Tages-Agenda neben der Monatsansicht.</summary>
    public ObservableCollection<CalendarItem> Agenda { get; }

    /// <summary>Mitarbeiterfilter; der Eintrag ohne Wert steht für alle Mitarbeiter.</summary>
    public ObservableCollection<Option<Guid?>> MemberFilters { get; }

    public IReadOnlyList<string> WeekdayNames { get; }

    /// <summary>
    /// Replaced at the start of every LoadAsync; Item hands it to CalendarItem.Create, so items
    /// built before the first load see an empty list.
    /// </summary>
    private IReadOnlyList<TeamMember> _members = [];
    /// <summary>
    /// Read once when the type is initialised; a later change of the thread culture does not reach
    /// the formatting here.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDay), nameof(IsWeek), nameof(IsMonth), nameof(ShowTimeGrid))]
    public partial CalendarMode Mode { get; set; } = CalendarMode.Week;

    /// <summary>
    /// The setters react only to true, so unchecking the previous option does not reset Mode; the
    /// three getters are refreshed together through NotifyPropertyChangedFor on Mode.
    /// </summary>
    public bool IsDay { get => Mode == CalendarMode.Day; set { if (value) Mode = CalendarMode.Day; } }
    public bool IsWeek { get => Mode == CalendarMode.Week; set { if (value) Mode = CalendarMode.Week; } }
    public bool IsMonth { get => Mode == CalendarMode.Month; set { if (value) Mode = CalendarMode.Month; } }
    public bool ShowTimeGrid => Mode != CalendarMode.Month;

    [ObservableProperty] public partial DateOnly Anchor { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [ObservableProperty] public partial Option<Guid?>? MemberFilter { get; set; }

    [ObservableProperty] public partial string PeriodText { get; private set; } = "";
    [ObservableProperty] public partial string AgendaTitle { get; private set; } = "";
    [ObservableProperty] public partial bool HasAgenda { get; private set; }

    /// <summary>Anzahl Tagesspalten in der Tages-/Wochenansicht.</summary>
    [ObservableProperty] public partial int DayColumns { get; private set; } = 7;

    /// <summary>Hinweis, falls der Mehrbenutzer-Ausbau fehlt.</summary>
    public string? ProHint => features.BlockedReason(ProductFeature.MultiUser);

    /// <summary>
    /// Runs a full reload for every Changed event, so a deleted appointment disappears and
    /// reappears after an undo.
    /// </summary>
    private async void OnUndoChanged(object? sender, EventArgs e) => await LoadAsync();

    public async Task LoadAsync()
    {
        _members = await service.ListMembersAsync(true);
        // The rebuild runs when the list is empty or when its size no longer equals the number of
        // active members plus the "all" entry.
        if (MemberFilters.Count == 0 || MemberFilters.Count != _members.Count(m => m.IsActive) + 1)
        {
            // The selected member id is kept across the rebuild; if no option carries it any more,
            // the "all" entry at index 0 is chosen.
            var selected = MemberFilter?.Value;
            MemberFilters.Clear();
            MemberFilters.Add(new Option<Guid?>(null, Strings.Calendar_AllMembers));
            foreach (var member in _members.Where(m => m.IsActive))
            {
                MemberFilters.Add(new Option<Guid?>(member.Id, member.Name));
            }

            var previous = MemberFilter;
            MemberFilter = MemberFilters.FirstOrDefault(o => o.Value == selected) ?? MemberFilters[0];

            // Das Setzen des Filters lädt über OnMemberFilterChanged neu; an equal option raises no
            // change, so the load goes on here.
            if (!Equals(previous, MemberFilter)) return;
        }

        // Day loads a single date, Week loads seven dates from the week start, and Month loads
        // from the first to the last grid cell, which can lie in neighbouring months.
        var (from, to) = Mode switch
        {
            CalendarMode.Day => (Anchor, Anchor),
            CalendarMode.Week => (CalendarLayout.WeekStart(Anchor), CalendarLayout.WeekStart(Anchor).AddDays(6)),
            _ => (CalendarLayout.MonthGrid(Anchor)[0], CalendarLayout.MonthGrid(Anchor)[^1]),
        };

        // Appointments waiting for their deletion in the undo service stay hidden.
        var items = (await service.ListAsync(from, to, MemberFilter?.Value))
            .Where(i => !undo.IsPending(i.Appointment.Id))
            .ToLookup(i => i.Appointment.Date);

        // The week text uses the ISO week number of Anchor together with the formatted start and
        // end dates.
        PeriodText = Mode switch
        {
            CalendarMode.Day => Anchor.ToString("dddd, d. MMMM yyyy", Culture),
            CalendarMode.Week => string.Format(Culture, Strings.Calendar_WeekText,
                ISOWeek.GetWeekOfYear(Anchor.ToDateTime(TimeOnly.MinValue)),
                from.ToString("d. MMM", Culture), to.ToString("d. MMM yyyy", Culture)),
            _ => Anchor.ToString("MMMM yyyy", Culture),
        };

        // Both collections are cleared on every load, so only the collection for the current mode
        // holds any content.
        Days.Clear();
        MonthCells.Clear();
        if (Mode == CalendarMode.Month)
        {
            foreach (var date in CalendarLayout.MonthGrid(Anchor))
            {
                var dayItems = items[date].ToList();
                var chips = dayItems.Select(i => Item(i, 0, 0)).ToList();
                // Each cell shows at most three chips plus an overflow count: five appointments
                // give three chips and 2, while two give two chips and Math.Max returns 0.
                MonthCells.Add(new MonthCell(
                    date,
                    date.Month == Anchor.Month,
                    chips.Take(3).ToList(),
                    Math.Max(0, chips.Count - 3)));
            }
        }
        else
        {
            var dates = Mode == CalendarMode.Day ? [Anchor] : CalendarLayout.Week(Anchor);
            // The column count is 1 in day mode and the length of CalendarLayout.Week otherwise.
            DayColumns = dates.Count;
            var now = TimeOnly.FromDateTime(DateTime.Now);
            // Offset of the current-time line: at 09:30 it is (09:30 − 06:00) = 210 minutes × 1 =
            // 210 pixels; outside 06:00–20:00 it is −1.
            var indicator = now is { Hour: >= FirstHour and < LastHour }
                ? (now - new TimeOnly(FirstHour, 0)).TotalMinutes * PixelsPerMinute
                : -1;
            foreach (var date in dates)
            {
                var dayItems = items[date].ToList();
                // LayoutDay positions the appointments within the grid window. Each result is
                // matched back to the first AppointmentItem whose Appointment compares equal, and
                // its minutes are scaled to pixels together with its lane, lane count and span.
                var placed = CalendarLayout
                    .LayoutDay(dayItems.Select(i => i.Appointment), new TimeOnly(FirstHour, 0), new TimeOnly(LastHour, 0))
                    .Select(p => Item(dayItems.First(i => i.Appointment == p.Appointment), p.TopMinutes * PixelsPerMinute, p.HeightMinutes * PixelsPerMinute, p.Lane, p.Lanes, p.Span))
                    .ToList();
                // All-day items are listed separately with zero top and length, so they carry no
                // grid position.
                var allDay = dayItems.Where(i => i.Appointment.AllDay).Select(i => Item(i, 0, 0)).ToList();
                Days.Add(new CalendarDay(date, allDay, placed, indicator));
            }
        }

        // In week mode the agenda shows today if the week contains it, and in month mode it always
        // shows today. Otherwise it shows the start of the range, which is Anchor in day mode or
        // the week start when today lies outside that week.
        var agendaDay = Mode == CalendarMode.Week && DateOnly.FromDateTime(DateTime.Today) is var today && today >= from && today <= to
            ? today
            : Mode == CalendarMode.Month ? DateOnly.FromDateTime(DateTime.Today) : from;
        // In month mode today may fall outside the loaded grid range, so it is queried separately,
        // again without pending deletions. The other modes reuse the lookup.
        var agenda = Mode == CalendarMode.Month
            ? (await service.ListAsync(agendaDay, agendaDay, MemberFilter?.Value)).Where(i => !undo.IsPending(i.Appointment.Id))
            : items[agendaDay].ToList();

        Agenda.Clear();
        foreach (var item in agenda)
        {
            Agenda.Add(Item(item, 0, 0));
        }

        AgendaTitle = agendaDay == DateOnly.FromDateTime(DateTime.Today) ? Strings.Calendar_Today : agendaDay.ToString("dddd, d. MMMM", Culture);
        HasAgenda = Agenda.Count > 0;
        // Raised on every load so the bound hint reads BlockedReason again.
        OnPropertyChanged(nameof(ProHint));
    }

    private CalendarItem Item(AppointmentItem item, double top, double length, int lane = 0, int lanes = 1, int span = 1) =>
        CalendarItem.Create(item, _members, top, length, lane, lanes, span);

    [RelayCommand] private Task PreviousAsync() => MoveAsync(-1);
    [RelayCommand] private Task NextAsync() => MoveAsync(1);
    private Task MoveAsync(int direction)
    {
        // One step is a day, seven days or a calendar month in the current mode; AddMonths clamps
        // the day, so 31 January plus one month gives the last day of February.
        Anchor = Mode switch
        {
            CalendarMode.Day => Anchor.AddDays(direction),
            CalendarMode.Week => Anchor.AddDays(7 * direction),
            _ => Anchor.AddMonths(direction),
        };
        return LoadAsync();
    }

    [RelayCommand] private Task TodayAsync()
    {
        Anchor = DateOnly.FromDateTime(DateTime.Today);
        return LoadAsync();
    }

    [RelayCommand]
    private Task ShowDayAsync(MonthCell? cell)
    {
        // Setting Mode to Day triggers the reload through OnModeChanged; Anchor has no such hook.
        // If Mode is already Day, no change is raised and nothing reloads here.
        if (cell is not null)
        {
            Anchor = cell.Date;
            Mode = CalendarMode.Day;
        }

        return Task.CompletedTask;
    }

    [RelayCommand] private Task NewAsync() => NewAtAsync(Anchor, null);

    /// <summary>Legt einen neuen Termin an.</summary>
    public async Task NewAtAsync(DateOnly date, TimeOnly? start = null)
    {
        // When multi-user use is blocked, the reason is shown and no appointment window opens.
        if (ProHint is { } hint)
        {
            await dialogs.ShowInfoAsync(Strings.Calendar_ProTitle, hint);
            return;
        }

        // The current member filter is passed as the preselection, and the calendar reloads only
        // when the window reports true.
        if (AppointmentWindow.OpenNew(services, date, start, MemberFilter?.Value))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task OpenAsync(CalendarItem? item)
    {
        if (item is not null && AppointmentWindow.Open(services, item.Appointment.Id))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private static void Route(CalendarItem? item) => MapLinks.OpenRoute(item?.Appointment.Location);

    [RelayCommand]
    private async Task ManageMembersAsync()
    {
        if (TeamWindow.Open(services))
        {
            // Emptying the list forces LoadAsync to rebuild the filter options from the edited
            // team.
            MemberFilters.Clear();
            await LoadAsync();
        }
    }

    /// <summary>Verschiebt einen Termin auf einen anderen Tag bzw. Beginn.</summary>
    public async Task MoveAppointmentAsync(Guid id, DateOnly date, TimeOnly? start = null)
    {
        // The move is persisted first; the reload afterwards shows the appointment in its new
        // slot.
        await service.MoveAsync(id, date, start);
        await LoadAsync();
    }

    /// <summary>
    /// Fire-and-forget: the returned task is discarded, so exceptions from this load are not
    /// observed here.
    /// </summary>
    partial void OnModeChanged(CalendarMode value) => _ = LoadAsync();
    partial void OnMemberFilterChanged(Option<Guid?>? value) => _ = LoadAsync();
}
