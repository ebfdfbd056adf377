/*
 * Fills the start page with current figures, a month-by-month revenue chart, the latest invoices,
 * today's appointments, the small-business card, an e-invoicing notice and a list of pending
 * tasks, then arranges them into display rows. LoadAsync starts the independent queries together
 * on the thread pool, awaits them in a fixed order, formats the amounts into strings, rebuilds the
 * task hints and finally calls BuildRows. BuildRows reads the figure strings and visibility flags
 * set during loading, so it has to run after them. The card order is read from settings on the
 * first load only; moving, hiding or resetting cards rebuilds the rows at once and saves the new
 * order. Commands that open a window reload everything afterwards so the figures reflect any
 * edits.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using App.Core.Bookkeeping;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Licensing;
using App.Core.Settings;
using App.Core.Tax;
using App.Core.Validation;
using App.Data.Backup;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using App.Desktop.Views.Pages;
using App.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;

namespace App.Desktop.ViewModels;

/// <summary>Das Cockpit: die drängenden Nächsten Schritte und die Zahlen auf einen Blick.</summary>
public sealed partial class StartViewModel(
    Navigator navigator,
    CompanyProfileService company,
    BackupService backups,
    DocumentService documents,
    PaymentService payments,
    RecurringInvoiceService recurring,
    MonthClosingService closing,
    ExpenseService expenses,
    AppointmentService appointments,
    IFeatureGate features,
    LicenseManager licenses,
    ISettingsStore settings,
    IServiceProvider services) : ObservableObject
{
    /// <summary>
    /// Captured once, when the type is first used, so every amount, month name and date uses that
    /// culture even if the thread culture changes later.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    /// <summary>Die Nächsten Schritte: drängende Aufgaben und Hinweise.</summary>
    public ObservableCollection<StartHint> Hints { get; } = [];

    /// <summary>Umsätze der Monate des laufenden Jahres für das Balkendiagramm.</summary>
    public ObservableCollection<MonthBar> RevenueBars { get; } = [];

    /// <summary>Die letzten Rechnungen für den schnellen Zugriff.</summary>
    public ObservableCollection<DocumentRow> RecentInvoices { get; } = [];

    /// <summary>Die Termine des heutigen Tages für die Karte im Start.</summary>
    public ObservableCollection<CalendarItem> TodayAppointments { get; } = [];

    /// <summary>Ob die Karte der heutigen Termine im Start angezeigt wird: bei freigegebener Terminplanung oder wenn heute Termine anstehen.</summary>
    [ObservableProperty]
    public partial bool ShowTodayAppointments { get; private set; }

    /// <summary>Ob heute Termine anstehen.</summary>
    [ObservableProperty]
    public partial bool HasTodayAppointments { get; private set; }

    /// <summary>Die zusammengesetzte Übersicht der Start-Seite.</summary>
    public ObservableCollection<DashboardRow> Rows { get; } = [];

    /// <summary>Das Dashboard zum Umordnen und Ein- und Ausblenden der Karten, in der Reihenfolge der Anzeige.</summary>
    public ObservableCollection<DashboardSettingItem> Layout { get; } = [];

    /// <summary>Ob die Übersicht gerade zum Umordnen geöffnet ist.</summary>
    [ObservableProperty]
    public partial bool IsCustomizing { get; set; }

    /// <summary>Ob dringende Hinweise bereitstehen.</summary>
    [ObservableProperty]
    public partial bool HasHints { get; private set; }

    /// <summary>Die Ausgaben des Monats.</summary>
    [ObservableProperty]
    public partial string ExpensesMonth { get; private set; } = "";

    /// <summary>
    /// These counts have no change notification because they are only read when BuildRows creates
    /// new tiles, which LoadAsync does after setting them.
    /// </summary>
    private string OpenInvoicesHint { get; set; }
    private string OverdueHint { get; set; }
    private string OpenOffersHint { get; set; }
    private string ExpensesMonthHint { get; set; }

    /// <summary>Ob im laufenden Jahr Umsatz angefallen ist.</summary>
    [ObservableProperty]
    public partial bool HasRevenue { get; private set; }

    /// <summary>Ob mindestens eine Rechnung abgelegt ist.</summary>
    [ObservableProperty]
    public partial bool HasRecentInvoices { get; private set; }

    /// <summary>Der Umsatz des laufenden Monats, netto.</summary>
    [ObservableProperty]
    public partial string RevenueMonth { get; private set; } = "";

    /// <summary>Der Umsatz des laufenden Kalenderjahres, netto.</summary>
    [ObservableProperty]
    public partial string RevenueYear { get; private set; } = "";

    /// <summary>Die Summe der offenen Forderungen.</summary>
    [ObservableProperty]
    public partial string OpenInvoices { get; private set; } = "";

    /// <summary>Die Summe der überfälligen Forderungen.</summary>
    [ObservableProperty]
    public partial string OverdueInvoices { get; private set; } = "";

    /// <summary>Ob eine Forderung überfällig ist.</summary>
    [ObservableProperty]
    public partial bool HasOverdue { get; private set; }

    /// <summary>Der Wert der offenen Angebote.</summary>
    [ObservableProperty]
    public partial string OpenOffers { get; private set; } = "";

    /// <summary>Ob die Kleinunternehmerregelung gilt; dann erscheint eine eigene Karte.</summary>
    [ObservableProperty]
    public partial bool ShowKleinunternehmer { get; private set; }

    /// <summary>Wie weit die netto-Umsätze bis zum Schwellenwert reichen, in Prozent.</summary>
    [ObservableProperty]
    public partial double KleinunternehmerPercent { get; private set; }

    /// <summary>Die Erläuterung der Kleinunternehmerregelung mit dem Stand der Umsätze.</summary>
    [ObservableProperty]
    public partial string KleinunternehmerText { get; private set; } = "";

    /// <summary>Ob gewarnt wird: eine Warnstufe ist erreicht oder der Vorjahresumsatz lag über der Grenze.</summary>
    [ObservableProperty]
    public partial bool KleinunternehmerWarning { get; private set; }

    /// <summary>Der Hinweis, ab wann im B2B elektronische Rechnungen erteilt werden müssen: eigener Text für Kleinunternehmer, sonst nach dem Vorjahresumsatz.</summary>
    [ObservableProperty]
    public partial string EInvoiceInfo { get; private set; }

    /// <summary>Lädt alle Zahlen des Cockpits.</summary>
    public async Task LoadAsync()
    {
        // Die Kartenreihenfolge kommt aus den Einstellungen; sie wird erst beim ersten Laden geholt, danach
        // liegt die im Dashboard vorgenommene Reihenfolge in der Oberfläche vor.
        if (Layout.Count == 0)
        {
            // Null is passed as the fallback, so a missing stored layout reaches
            // DashboardLayout.Normalize as null.
            var stored = await settings.GetAsync<List<DashboardEntry>>(SettingKeys.DashboardLayout, null);
            SetLayout(DashboardLayout.Normalize(stored));
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        var profile = await company.GetAsync();
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        // Adding one month to the first of the month and subtracting one day gives the last day,
        // for example the 30th for April or the 29th for February in a leap year.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);

        // These eight queries run concurrently and are awaited one by one below, so their waiting
        // times overlap; the later appointment, follow-up, dunning, closing and backup calls run
        // one after another.
        var monthTask = Task.Run(() => documents.NetRevenueAsync(monthStart, monthEnd));
        var yearNetTask = Task.Run(() => documents.NetRevenueAsync(new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31)));
        var previousYearNetTask = Task.Run(() => documents.NetRevenueAsync(new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31)));
        var openTask = Task.Run(() => payments.OpenItemsAsync(false));
        var offersTask = Task.Run(() => documents.ListOfferFollowUpsAsync(0));
        var expensesTask = Task.Run(() => expenses.ListAsync(monthStart, monthEnd));

        var reportTask = Task.Run(() => closing.YearReportAsync(today.Year));
        var invoicesTask = Task.Run(() => documents.ListAsync([DocumentType.Invoice], null));

        RevenueMonth = Money(await monthTask);
        var yearNet = await yearNetTask;
        var previousYearNet = await previousYearNetTask;
        RevenueYear = Money(yearNet);

        var open = await openTask;
        // The open amount of every open item is summed; the count below is the number of items,
        // not of customers.
        OpenInvoices = Money(open.Sum(i => i.State.Open));
        OpenInvoicesHint = string.Format(Strings.Start_Count_Invoices, open.Count);

        // Overdue items are a subset of the open items, judged against today, so the overdue
        // amount never exceeds the open amount.
        var overdue = open.Where(i => i.State.IsOverdue(today)).ToList();
        HasOverdue = overdue.Count > 0;
        OverdueInvoices = Money(overdue.Sum(i => i.State.Open));
        OverdueHint = string.Format(Strings.Start_Count_Invoices, overdue.Count);

        // An offer counts as open when issued or sent, not replaced by a later document (the
        // follow-up list with no waiting time) and not expired; a missing ValidUntil makes the
        // comparison false, so offers without an end date stay open.
        var offers = (await offersTask)
            .Select(f => f.Offer)
            .Where(o => !(o.ValidUntil < today))
            .ToList();
        OpenOffers = Money(offers.Sum(o => o.GrossTotal));
        OpenOffersHint = string.Format(Strings.Start_Count_Offers, offers.Count);

        var monthExpenses = await expensesTask;
        ExpensesMonth = Money(monthExpenses.Sum(e => e.Gross));
        ExpensesMonthHint = string.Format(Strings.Start_Count_Expenses, monthExpenses.Count);

        // Der Verlauf der Monate des laufenden Jahres: derselbe Bericht, auf den auch die Auswertungen aufsetzen.
        var report = await reportTask;
        // Bar heights scale to the best month; the floor of 1 avoids dividing by zero in a year
        // without revenue, and negative months count as zero. With a best month of 5,000 and a
        // month of 1,250 the bar is 0.25 × 120 = 30; an empty month still gets the minimum height
        // of 2.
        var maxRevenue = Math.Max(1m, report.Months.Max(m => m.RevenueNet));
        RevenueBars.Clear();
        foreach (var month in report.Months)
        {
            RevenueBars.Add(new MonthBar(
                Culture.DateTimeFormat.GetAbbreviatedMonthName(month.Month),
                "",
                Math.Max(2, (double)(Math.Max(0, month.RevenueNet) / maxRevenue) * 120),
                Culture.DateTimeFormat.GetMonthName(month.Month) + ": " + Money(month.RevenueNet)));
        }
        // Uses the year report total rather than the separately queried yearNet, so the chart and
        // this flag come from the same source.
        HasRevenue = report.RevenueNet != 0;

        RecentInvoices.Clear();
        // Drafts without a number are left out here and counted below. The newest date comes
        // first, and invoices of the same date are ordered by number in descending ordinal
        // (character code) order.
        var invoices = (await invoicesTask)
            .Where(d => d.Number is not null)
            .OrderByDescending(d => d.Date).ThenByDescending(d => d.Number, StringComparer.Ordinal);
        foreach (var row in invoices.Take(5))
        {
            RecentInvoices.Add(new DocumentRow(row));
        }
        HasRecentInvoices = RecentInvoices.Count > 0;

        // Ist für heute ein Termin eingetragen, wird die Terminplanung auch ohne die Freischaltung angezeigt.
        var todayItems = await appointments.ListAsync(today, today);
        // Team members are only queried when there is an appointment today; otherwise an empty
        // list is passed along.
        var teamForStart = todayItems.Count > 0 ? await appointments.ListMembersAsync(true) : [];
        TodayAppointments.Clear();
        foreach (var appointment in todayItems)
        {
            TodayAppointments.Add(CalendarItem.Create(appointment, teamForStart, 0, 0, 0, 1, 1));
        }
        HasTodayAppointments = TodayAppointments.Count > 0;
        // The card is shown whenever today has an appointment, even when the calendar feature is
        // not enabled.
        ShowTodayAppointments = HasTodayAppointments || features.IsEnabled(ProductFeature.Calendar);

        ShowKleinunternehmer = profile.IsKleinunternehmer;
        if (profile.IsKleinunternehmer)
        {
            var monitor = KleinunternehmerMonitor.Evaluate(previousYearNet, yearNet);
            // Share is capped at 1, so the progress stays between 0 and 100: a share of 0.5 gives
            // 50, and a share of 1.2 gives 100.
            KleinunternehmerPercent = (double)Math.Min(1m, monitor.Share) * 100;
            KleinunternehmerWarning = monitor.Level != KleinunternehmerLevel.Ok || monitor.PreviousYearExceeded;
            // An exceeded previous year takes precedence over the current-year level, and the 95
            // percent and exceeded levels use the same text.
            KleinunternehmerText = monitor.PreviousYearExceeded
                ? string.Format(Strings.Start_Ku_PreviousYear, Money(previousYearNet))
                : monitor.Level switch
                {
                    KleinunternehmerLevel.Warning80 => string.Format(Strings.Start_Ku_Warning80, Money(yearNet)),
                    KleinunternehmerLevel.Warning95 or KleinunternehmerLevel.Exceeded => string.Format(Strings.Start_Ku_Warning95, Money(yearNet)),
                    _ => string.Format(Strings.Start_Ku_Ok, Money(yearNet)),
                };
        }

        // Ab wann elektronische Rechnungen erteilt werden müssen, richtet sich nach der Kleinunternehmerregelung
        // und dem Umsatz des Vorjahres.
        EInvoiceInfo = profile.IsKleinunternehmer
            ? Strings.Start_EInvoice_Kleinunternehmer
            : previousYearNet > 800_000m
                ? string.Format(Strings.Start_EInvoice_Large, TaxRules.EInvoiceIssueMandatoryLargeFrom.ToString("dd.MM.yyyy", Culture))
                : string.Format(Strings.Start_EInvoice_All, TaxRules.EInvoiceIssueMandatoryAllFrom.ToString("dd.MM.yyyy", Culture));

        // Hints are rebuilt on every load, and the order of the checks below is the order in which
        // they are displayed.
        Hints.Clear();

        // The invoice task has already finished, so awaiting it again returns the same list
        // without another query.
        var drafts = (await invoicesTask).Count(d => d.Number is null);
        if (drafts > 0)
        {
            Hints.Add(new(Strings.Start_Task_Drafts_Title, string.Format(Strings.Start_Task_Drafts, drafts),
                Strings.Start_Task_Drafts_Action,
                new RelayCommand(() => navigator.Navigate(typeof(InvoicesPage))), IsWarning: false));
        }

        if (overdue.Count > 0)
        {
            // Overdue invoices and dunning proposals both open the dunning section of the
            // open-items window.
            Hints.Add(new(Strings.Start_Task_Overdue_Title,
                string.Format(Strings.Start_Task_Overdue, overdue.Count, Money(overdue.Sum(i => i.State.Open))),
                Strings.Start_Task_Overdue_Action,
                new RelayCommand(() => ShowOpenItemsSection(OpenItemsWindow.Section.Dunning))));
        }

        // Unlike the open-offer query above, which passes no waiting time, this one uses the
        // default follow-up interval and so lists only offers that have waited that long.
        var toFollowUp = await documents.ListOfferFollowUpsAsync(OfferFollowUp.DefaultDays);
        if (toFollowUp.Count > 0)
        {
            Hints.Add(new(Strings.Start_Task_FollowUp_Title,
                string.Format(Strings.Start_Task_FollowUp, toFollowUp.Count, Money(toFollowUp.Sum(f => f.Offer.GrossTotal))),
                Strings.Start_Task_FollowUp_Action,
                new AsyncRelayCommand(async () => { if (FollowUpWindow.Open(services)) { await LoadAsync(); } }), IsWarning: false));
        }

        var license = licenses.GetStatus();
        // Any license state other than Active adds a hint, with the title chosen by license mode
        // and the message taken from the status.
        if (license.Reason != LicenseReason.Active)
        {
            var title = license.Mode switch
            {
                LicenseMode.Trial => Strings.Start_Hint_Trial_Title,
                LicenseMode.ReadOnly => Strings.Start_Hint_ReadOnly_Title,
                _ => Strings.Start_Hint_License_Title,
            };
            Hints.Add(new(title, license.Message, Strings.Start_Hint_License_Action,
                new RelayCommand(() => navigator.Navigate(typeof(SettingsPage), "license"))));
        }

        var missing = CompanyProfileValidator.MissingForInvoices(profile);
        if (missing.Count > 0)
        {
            Hints.Add(new(Strings.Start_Hint_Company_Title,
                string.Format(Strings.Start_Hint_Company, string.Join(", ", missing)),
                Strings.Start_Hint_Company_Action,
                new RelayCommand(() => navigator.Navigate(typeof(SettingsPage), "company"))));
        }

        // Warns from 60 days before expiry onward: a certificate ending today plus 60 days
        // triggers it, one ending a day later does not, and a past date switches to the expired
        // text.
        if (profile.ExemptionCertificateValidUntil is { } validUntil && validUntil <= today.AddDays(60))
        {
            Hints.Add(new(Strings.Start_Hint_Exemption_Title,
                string.Format(validUntil < today ? Strings.Start_Hint_ExemptionExpired : Strings.Start_Hint_Exemption, validUntil.ToString("dd.MM.yyyy", Culture)),
                Strings.Start_Hint_Company_Action,
                new RelayCommand(() => navigator.Navigate(typeof(SettingsPage), "company"))));
        }

        // When no dunning settings are stored, defaults are used; the same object drives both the
        // proposals and the base-rate check below.
        var dunning = await settings.GetAsync(SettingKeys.Dunning, new DunningSettings());
        var toDun = await payments.DunningProposalsAsync(dunning, today);
        if (toDun.Count > 0)
        {
            Hints.Add(new(Strings.Start_Hint_Dunning_Title, string.Format(Strings.Start_Hint_Dunning, toDun.Count),
                Strings.Start_Hint_Dunning_Action,
                new RelayCommand(() => ShowOpenItemsSection(OpenItemsWindow.Section.Dunning))));
        }

        var recurringDue = await recurring.CountDueAsync(today);
        if (recurringDue > 0)
        {
            Hints.Add(new(Strings.Start_Hint_Recurring_Title, string.Format(Strings.Start_Hint_Recurring, recurringDue),
                Strings.Start_Hint_Recurring_Action,
                new RelayCommand(() => ShowOpenItemsSection(OpenItemsWindow.Section.Recurring))));
        }

        // An outdated base rate matters only when interest is charged, so no hint appears
        // otherwise.
        if (dunning.ChargeInterest && dunning.IsBaseRateOutdated(today))
        {
            Hints.Add(new(Strings.Start_Hint_BaseRate_Title, Strings.Dunning_BaseRateOutdated,
                Strings.Start_Hint_BaseRate_Action,
                new RelayCommand(() => navigator.Navigate(typeof(SettingsPage), "dunning"))));
        }

        // A hint appears only when a month is returned; that month goes both into the text and to
        // the month-closing page.
        if (await closing.ReminderDueAsync(today, profile.MonthClosingReminderDay) is { } dueMonth)
        {
            Hints.Add(new(Strings.Start_Hint_Closing_Title,
                string.Format(Culture, Strings.Start_Hint_Closing, dueMonth.ToString("MMMM yyyy", Culture)),
                Strings.Start_Hint_Closing_Action,
                new RelayCommand(() => navigator.Navigate(typeof(MonthClosingPage), dueMonth))));
        }

        if (await backups.IsExternalBackupOverdueAsync())
        {
            Hints.Add(new(Strings.Backup_ExternalOverdue_Title, Strings.Backup_ExternalOverdue,
                Strings.Start_Hint_Backup_Action,
                new RelayCommand(() => navigator.Navigate(typeof(SettingsPage), "backup"))));
        }

        // BuildRows runs last so the tiles pick up the freshly formatted amounts and the cards
        // follow the visibility flags just set.
        HasHints = Hints.Count > 0;
        BuildRows();
    }

    [RelayCommand]
    private void Navigate(Type? pageType)
    {
        // A null page type is ignored.
        if (pageType is not null)
        {
            navigator.Navigate(pageType);
        }
    }

    [RelayCommand]
    private async Task ShowOpenItemsAsync()
    {
        OpenItemsWindow.Show(services, OpenItemsWindow.Section.OpenItems);
        await LoadAsync();
    }

    /// <summary>
    /// Declared async void so a plain RelayCommand can call it; the page reloads once Show returns.
    /// </summary>
    private async void ShowOpenItemsSection(OpenItemsWindow.Section section)
    {
        OpenItemsWindow.Show(services, section);
        await LoadAsync();
    }

    [RelayCommand]
    private void NewOffer() => navigator.Navigate(typeof(OffersPage), new DocumentsPageBase.NewDocumentRequest(DocumentType.Offer, InvoiceKind.Standard));

    [RelayCommand]
    private void NewInvoice() => navigator.Navigate(typeof(InvoicesPage), new DocumentsPageBase.NewDocumentRequest(DocumentType.Invoice, InvoiceKind.Standard));

    [RelayCommand]
    private void ShowInvoices() => navigator.Navigate(typeof(InvoicesPage));

    [RelayCommand]
    private void ShowCalendar() => navigator.Navigate(typeof(CalendarPage));

    /// <summary>
    /// Reloads only when the appointment window returns true.
    /// </summary>
    [RelayCommand]
    private async Task OpenAppointmentAsync(CalendarItem? item)
    {
        if (item is not null && AppointmentWindow.Open(services, item.Appointment.Id))
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Passes the location, or null when there is no item.
    /// </summary>
    [RelayCommand]
    private static void Route(CalendarItem? item) => MapLinks.OpenRoute(item?.Appointment.Location);

    [RelayCommand]
    private void ShowOffers() => navigator.Navigate(typeof(OffersPage));

    /// <summary>
    /// Reloads after the editor returns, whether or not anything changed.
    /// </summary>
    [RelayCommand]
    private async Task OpenInvoiceAsync(DocumentRow? row)
    {
        if (row is not null)
        {
            DocumentEditorWindow.Open(services, row.Item.Id);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private void ShowExpenses() => navigator.Navigate(typeof(ExpensesPage));

    [RelayCommand]
    private void ShowReports() => navigator.Navigate(typeof(ReportsPage));

    /// <summary>
    /// Replaces the editable layout and gives each item Move and LayoutChanged as callbacks, which
    /// is how item actions reach this view model.
    /// </summary>
    private void SetLayout(IEnumerable<DashboardEntry> entries)
    {
        Layout.Clear();
        foreach (var entry in entries)
        {
            Layout.Add(new(entry.Widget, entry.Visible, Move, LayoutChanged));
        }
    }

    /// <summary>
    /// The direction is added to the current position; a move before the first or past the last
    /// item, or for an item not in the list, does nothing. For example, moving the first item by -1
    /// gives target -1 and is ignored.
    /// </summary>
    private void Move(DashboardSettingItem item, int direction)
    {
        var index = Layout.IndexOf(item);
        var target = index + direction;
        if (index < 0 || target < 0 || target >= Layout.Count)
        {
            return;
        }
        Layout.Move(index, target);
        LayoutChanged();
    }

    /// <summary>
    /// Rows are rebuilt before saving so the page updates without waiting for the settings store;
    /// the saved list keeps only widget and visibility, in display order.
    /// </summary>
    private async void LayoutChanged()
    {
        BuildRows();
        await settings.SetAsync(SettingKeys.DashboardLayout, Layout.Select(i => new DashboardEntry(i.Widget, i.IsVisible)).ToList());
    }

    [RelayCommand]
    private void ToggleCustomize() => IsCustomizing = !IsCustomizing;

    [RelayCommand]
    private void ResetLayout()
    {
        // Replaces the items with the default layout, then shows and saves it like any other
        // change.
        SetLayout(DashboardLayout.Default);
        LayoutChanged();
    }

    /// <summary>
    /// Walks the visible cards in layout order. Tiles are collected into rows of up to three, with
    /// the figures heading added once before the first tile row. Half-width cards pair up, and a
    /// card left alone is added by itself when a tile or a full-width card follows, or at the end.
    /// For example, tile, tile, half A, tile, half B, half C, full D gives heading, a row of two
    /// tiles, A alone, a row of one tile, the pair B and C, then D.
    /// </summary>
    private void BuildRows()
    {
        Rows.Clear();
        List<DashboardTile> tiles = [];
        var headingShown = false;
        DashboardBlockRow? half = null;

        void FlushTiles()
        {
            if (tiles.Count == 0)
            {
                return;
            }
            if (!headingShown)
            {
                Rows.Add(new DashboardHeadingRow(Strings.Start_Figures));
                headingShown = true;
            }
            Rows.Add(new DashboardTileRow([.. tiles]));
            tiles.Clear();
        }

        void FlushHalf()
        {
            if (half is not null)
            {
                Rows.Add(half);
                half = null;
            }
        }

        foreach (var item in Layout.Where(i => i.IsVisible))
        {
            if (DashboardLayout.IsTile(item.Widget))
            {
                FlushHalf();
                tiles.Add(Tile(item.Widget));
                if (tiles.Count == 3)
                {
                    FlushTiles();
                }
                continue;
            }

            FlushTiles();
            // Hidden cards are skipped after pending tiles are flushed but before a pending half
            // is flushed, so a hidden card between two half-width cards does not separate them.
            if (item.Widget == DashboardWidget.Kleinunternehmer && !ShowKleinunternehmer)
            {
                continue;
            }
            if (item.Widget == DashboardWidget.TodayAppointments && !ShowTodayAppointments)
            {
                continue;
            }
            var block = new DashboardBlockRow(item.Widget, this);
            if (!DashboardLayout.IsHalf(item.Widget))
            {
                FlushHalf();
                Rows.Add(block);
            }
            else if (half is null)
            {
                half = block;
            }
            else
            {
                Rows.Add(new DashboardPairRow(half, block));
                half = null;
            }
        }
        FlushTiles();
        FlushHalf();
    }

    /// <summary>
    /// Builds a tile from the current formatted figures. Every widget value not named here gets the
    /// expenses tile, and only the overdue tile can be highlighted, when something is overdue.
    /// </summary>
    private DashboardTile Tile(DashboardWidget widget) => widget switch
    {
        DashboardWidget.OpenInvoices => new(Strings.Start_OpenInvoices, OpenInvoices, OpenInvoicesHint, SymbolRegular.DocumentText24, false, ShowOpenItemsCommand, "Brand.Area.Documents"),
        DashboardWidget.Overdue => new(Strings.Start_Overdue, OverdueInvoices, OverdueHint, SymbolRegular.Warning24, HasOverdue, ShowOpenItemsCommand, "Brand.Status.Danger"),
        DashboardWidget.RevenueMonth => new(Strings.Start_RevenueMonth, RevenueMonth, DateTime.Today.ToString("MMMM yyyy", Culture), SymbolRegular.ChartMultiple24, false, ShowReportsCommand, "Brand.Area.Reports"),
        DashboardWidget.RevenueYear => new(Strings.Start_RevenueYear, RevenueYear, DateTime.Today.Year.ToString(Culture), SymbolRegular.DataTrending24, false, ShowReportsCommand, "Brand.Area.Reports"),
        DashboardWidget.OpenOffers => new(Strings.Start_OpenOffers, OpenOffers, OpenOffersHint, SymbolRegular.Document24, false, ShowOffersCommand, "Brand.Area.Documents"),
        _ => new(Strings.Start_ExpensesMonth, ExpensesMonth, ExpensesMonthHint, SymbolRegular.Receipt24, false, ShowExpensesCommand, "Brand.Area.Bookkeeping"),
    };

    /// <summary>
    /// Uses the captured culture's separators: with dot grouping and a comma decimal, 1234.5
    /// becomes "1.234,50 €", and negative amounts get a leading minus.
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0.00 €", Culture);
}
