using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using App.Core.Bookkeeping;
using App.Core.Domain;
using App.Core.Licensing;
using App.Core.Reports;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using App.Desktop.Views.Controls;
using App.Export.Excel;
using App.Export.Gdpdu;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace App.Desktop.ViewModels;

public sealed partial class ReportsViewModel : EditorViewModel
{
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
    private const double ChartHeight = 180d;
    private const double OverviewChartHeight = 200d;
    private readonly MonthClosingService closing;
    private readonly CompanyProfileService company;
    private readonly DialogService dialogs;
    private readonly AnalyticsService analytics;
    private readonly IFeatureGate features;
    private readonly IServiceProvider services;

    public ReportsViewModel(MonthClosingService closing, CompanyProfileService company, DialogService dialogs,
        AnalyticsService analytics, IFeatureGate features, IServiceProvider services)
    {
        this.closing = closing;
        this.company = company;
        this.dialogs = dialogs;
        this.analytics = analytics;
        this.features = features;
        this.services = services;
        Periods =
        [
            new Option<ReportPeriod>(ReportPeriod.Last12Months, Strings.Period_Last12Months),
            new Option<ReportPeriod>(ReportPeriod.ThisYear, Strings.Period_ThisYear),
            new Option<ReportPeriod>(ReportPeriod.LastYear, Strings.Period_LastYear),
            new Option<ReportPeriod>(ReportPeriod.ThisQuarter, Strings.Period_ThisQuarter)
        ];
    }

    public IReadOnlyList<Option<ReportPeriod>> Periods { get; }

    [ObservableProperty]
    private Option<ReportPeriod>? period;

    /// <summary>
    /// Fire and forget: exceptions from the load are not observed here, and overlapping loads can
    /// finish in any order.
    /// </summary>
    partial void OnPeriodChanged(Option<ReportPeriod>? value) => _ = LoadChartsAsync();

    public string? ChartsProHint => features.BlockedReason(ProductFeature.AdvancedReports);

    public bool ShowCharts => ChartsProHint is null;

    public ObservableCollection<ChartMonth> ChartMonths { get; } = [];

    [ObservableProperty] public partial string RevenueKpi { get; private set; } = "";
    [ObservableProperty] public partial string RevenueChange { get; private set; } = "";
    [ObservableProperty] public partial string ExpensesKpi { get; private set; } = "";
    [ObservableProperty] public partial string ExpensesChange { get; private set; } = "";
    [ObservableProperty] public partial string ResultKpi { get; private set; } = "";
    [ObservableProperty] public partial string ResultChange { get; private set; } = "";
    [ObservableProperty] public partial bool IsLoss { get; private set; }
    [ObservableProperty] public partial string QuoteKpi { get; private set; } = "";
    [ObservableProperty] public partial string QuoteHint { get; private set; } = "";
    [ObservableProperty] public partial string ChartMax { get; private set; } = "";
    [ObservableProperty] public partial IReadOnlyList<BarSegment> OpenSegments { get; private set; } = [];
    public ObservableCollection<LegendItem> OpenLegend { get; } = [];
    [ObservableProperty] public partial string OpenTotal { get; private set; } = "";
    [ObservableProperty] public partial IReadOnlyList<BarSegment> OfferSegments { get; private set; } = [];
    public ObservableCollection<LegendItem> OfferLegend { get; } = [];
    [ObservableProperty] public partial string OfferTotal { get; private set; } = "";

    private async Task LoadChartsAsync()
    {
        // Without the detailed analytics feature the charts stay empty and no report is requested.
        if (!ShowCharts) return;
        // Setting Period fires OnPeriodChanged, which calls this method again with a period, so
        // the early return avoids loading twice.
        if (Period is null) { Period = Periods[0]; return; }
        var report = await analytics.ReportAsync(Period.Value, DateOnly.FromDateTime(DateTime.Today));
        RevenueKpi = ShortMoney(report.Revenue);
        RevenueChange = ChangeText(report.RevenueChange);
        ExpensesKpi = ShortMoney(report.Expenses);
        ExpensesChange = ChangeText(report.ExpensesChange);
        ResultKpi = ShortMoney(report.Result);
        ResultChange = ChangeText(report.ResultChange);
        IsLoss = report.Result < 0;
        // A null quote shows a dash; otherwise the value is printed as a whole percent.
        QuoteKpi = report.Offers.QuotePercent is { } quote ? quote.ToString("0", Culture) + " %" : "–";
        // The hint's denominator counts only decided offers, accepted plus rejected, while open
        // offers are left out.
        QuoteHint = string.Format(Culture, Strings.Charts_QuoteHint, report.Offers.Accepted,
            report.Offers.Accepted + report.Offers.Rejected);
        // eine Skala, damit die Säulenhöhen vergleichbar sind
        var max = Math.Max(1, report.Months.Max(m => Math.Max(m.Revenue, m.Expenses)));
        ChartMax = ShortMoney(max);
        ChartMonths.Clear();
        foreach (var month in report.Months)
        {
            var label = Culture.DateTimeFormat.GetAbbreviatedMonthName(month.Month.Month);
            ChartMonths.Add(new ChartMonth(label, Bar(month.Revenue, max), Bar(month.Expenses, max),
                string.Format(Culture, Strings.Charts_MonthToolTip,
                    Culture.DateTimeFormat.GetMonthName(month.Month.Month), month.Month.Year,
                    Money(month.Revenue), Money(month.Expenses), Money(month.Result))));
        }
        var open = report.OpenItems;
        // Segment order sets the stacking order of the bar; the legend below repeats the same
        // order and colour keys, so change both together.
        OpenSegments =
        [
            new BarSegment(open.NotDue, "Brand.Status.Info"),
            new BarSegment(open.Overdue, "Brand.Status.Warning"),
            new BarSegment(open.Dunning, "Brand.Status.Danger")
        ];
        OpenLegend.Clear();
        OpenLegend.Add(new LegendItem("Brand.Status.Info", Strings.Charts_NotDue, Money(open.NotDue)));
        OpenLegend.Add(new LegendItem("Brand.Status.Warning", Strings.Charts_Overdue, Money(open.Overdue)));
        OpenLegend.Add(new LegendItem("Brand.Status.Danger", Strings.Charts_Dunning, Money(open.Dunning)));
        OpenTotal = string.Format(Culture, Strings.Charts_OpenTotal, Money(open.Total));
        var offers = report.Offers;
        OfferSegments =
        [
            new BarSegment(offers.AcceptedNet, "Brand.Status.Success"),
            new BarSegment(offers.OpenNet, "Brand.Status.Info"),
            new BarSegment(offers.RejectedNet, "Brand.Status.Danger")
        ];
        OfferLegend.Clear();
        OfferLegend.Add(new LegendItem("Brand.Status.Success",
            string.Format(Culture, Strings.Charts_Accepted, offers.Accepted), Money(offers.AcceptedNet)));
        OfferLegend.Add(new LegendItem("Brand.Status.Info",
            string.Format(Culture, Strings.Charts_OffersOpen, offers.Open), Money(offers.OpenNet)));
        OfferLegend.Add(new LegendItem("Brand.Status.Danger",
            string.Format(Culture, Strings.Charts_Rejected, offers.Rejected), Money(offers.RejectedNet)));
        // The total is added up from the three segments so that it matches what the bar shows.
        OfferTotal = string.Format(Culture, Strings.Charts_OfferTotal, offers.Total,
            Money(offers.AcceptedNet + offers.OpenNet + offers.RejectedNet));
    }

    /// <summary>
    /// A null change means there is no comparison figure. Positive values get an explicit plus
    /// sign; negatives already carry their minus, and zero is shown without a sign.
    /// </summary>
    internal static string ChangeText(decimal? change)
        => change is { } percent
            ? string.Format(Culture, Strings.Charts_Change,
                (percent > 0 ? "+" : "") + percent.ToString("0", Culture))
            : Strings.Charts_NoComparison;

    /// <summary>
    /// Scales a month value against the shared maximum onto OverviewChartHeight; negatives count as
    /// zero and every bar is at least 2 units tall so empty months stay visible. Example: value
    /// 500, max 2000 gives 0.25 * 200 = 50.
    /// </summary>
    private static double Bar(decimal value, decimal max) => Math.Max(2.0, (double)(Math.Max(0, value) / max) * OverviewChartHeight);
    private static string Money(decimal value) => value.ToString("#,##0.00 €", Culture);
    /// <summary>
    /// Values of 1000 or more in either sign are shown in thousands with one decimal. Example:
    /// 12345 becomes "12.3 T€" and -1500 becomes "-1.5 T€"; 999 stays "999 €".
    /// </summary>
    private static string ShortMoney(decimal value)
        => Math.Abs(value) >= 1000 ? (value / 1000).ToString("0.0", Culture) + " T€" : value.ToString("0", Culture) + " €";

    // MARK: Jahresübersicht

    private YearReport? _report;

    /// <summary>
    /// The current year plus the ten before it, newest first, fixed when the view model is built.
    /// </summary>
    public IReadOnlyList<int> Years { get; } = Enumerable.Range(0, 11).Select(i => DateTime.Today.Year - i).ToList();
    public ObservableCollection<MonthBar> Bars { get; } = [];
    public ObservableCollection<ReportMonthRow> MonthRows { get; } = [];
    public ObservableCollection<ReportCustomerRow> Customers { get; } = [];

    [ObservableProperty] private int year = DateTime.Today.Year;
    [ObservableProperty] public partial string TotalText { get; private set; } = "";
    /// <summary>
    /// The audit range defaults to the whole previous calendar year.
    /// </summary>
    [ObservableProperty] private DateOnly? auditFrom = new(DateTime.Today.Year - 1, 1, 1);
    [ObservableProperty] private DateOnly? auditTo = new(DateTime.Today.Year - 1, 12, 31);

    /// <summary>
    /// Fire and forget like the period change; the chart part reloads as well because LoadAsync
    /// starts with LoadChartsAsync.
    /// </summary>
    partial void OnYearChanged(int value) => _ = LoadAsync();

    public async Task LoadAsync()
    {
        // Charts load first, so a failure there means the year report is not fetched either.
        await LoadChartsAsync();
        // When the year changes again meanwhile, that load takes over and this older result is
        // dropped, so the exports never take a year other than the one selected.
        var year = Year;
        var r = await closing.YearReportAsync(year);
        if (year != Year) return;
        // Kept in a field because both exports read it; they do nothing until a load has finished.
        _report = r;
        // Same floor of 1 against division by zero in a year without revenue; only revenue sets
        // the scale here, so bars use ChartHeight rather than the overview height.
        var max = Math.Max(1, r.Months.Max(m => m.RevenueNet));
        Bars.Clear();
        MonthRows.Clear();
        foreach (var month in r.Months)
        {
            var label = Culture.DateTimeFormat.GetMonthName(month.Month);
            Bars.Add(new MonthBar(Culture.DateTimeFormat.GetAbbreviatedMonthName(month.Month),
                ShortMoney(month.RevenueNet), Math.Max(2, (double)(Math.Max(0, month.RevenueNet) / max) * ChartHeight),
                label + ": " + Money(month.RevenueNet)));
            MonthRows.Add(new ReportMonthRow(label, Money(month.RevenueNet), Money(month.ExpenseNet),
                Money(month.Difference)));
        }
        // The total row goes after the twelve months and uses the report's own totals rather than
        // summing the rows.
        MonthRows.Add(new ReportMonthRow(Strings.Reports_Total, Money(r.RevenueNet), Money(r.ExpenseNet),
            Money(r.Difference)));
        Customers.Clear();
        foreach (var customer in r.TopCustomers)
            Customers.Add(new ReportCustomerRow(customer.Customer, Money(customer.Net),
                (customer.Share * 100).ToString("0.0", Culture) + " %"));
        TotalText = string.Format(Culture, Strings.Reports_TotalText, Year, Money(r.RevenueNet));
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        if (_report is null || dialogs.SaveFile(DialogService.ExcelSaveFilter,
            string.Format(Culture, Strings.Reports_FileName, Year) + ".xlsx") is not { } file) return;
        var name = (await company.GetAsync()).Name;
        // The workbook is written on a thread-pool thread so the UI stays responsive; the success
        // text is handed to RunAsync.
        await RunAsync(() => Task.Run(() => YearReportExporter.Export(_report, name, file)),
            string.Format(Culture, Strings.Reports_Exported, file));
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        if (_report is null || dialogs.SaveFile(DialogService.PdfFilter,
            string.Format(Culture, Strings.Reports_FileName, Year) + ".pdf") is not { } file) return;
        var name = (await company.GetAsync()).Name;
        await RunAsync(async () =>
        {
            // Only rendering runs off the UI thread; the bytes are then written asynchronously to
            // the chosen file.
            var bytes = await Task.Run(() => global::App.Documents.YearReportDocument.Render(_report, name));
            await File.WriteAllBytesAsync(file, bytes);
        }, string.Format(Culture, Strings.Reports_Exported, file));
    }

    /// <summary>GDPdU-Datenträgerüberlassung: CSV + index.xml.</summary>
    [RelayCommand]
    private async Task ExportAuditDataAsync()
    {
        // Both dates are required and the range must not run backwards; a one-day range with equal
        // dates is allowed.
        if (AuditFrom is not { } from || AuditTo is not { } to || to < from)
        {
            ShowErrors(new[] { Strings.Reports_Audit_InvalidPeriod });
            return;
        }
        if (dialogs.PickFolder(Strings.Reports_Audit_PickFolder) is not { } parent) return;
        // Die index.xml beschreibt genau eine CSV je Tabelle: feste Dateinamen hinterliessen beim
        // zweiten Export einen uneingestuften Anhang.
        var folder = Path.Combine(parent, string.Format(CultureInfo.InvariantCulture,
            "Datenexport_Betriebspruefung_{0:yyyy-MM-dd}_bis_{1:yyyy-MM-dd}", from, to));
        // Counts upward from suffix 2 until the folder is missing or empty, so an earlier export
        // is never mixed into the new one; an existing empty folder is reused as it is.
        for (var n = 2; Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any(); n++)
            folder = Path.Combine(parent, string.Format(CultureInfo.InvariantCulture,
                "Datenexport_Betriebspruefung_{0:yyyy-MM-dd}_bis_{1:yyyy-MM-dd}_{2}", from, to, n));
        // The success message is set here and Explorer opened only when RunAsync reports success;
        // null is passed so no generic message appears.
        if (await RunAsync(async () =>
        {
            var data = await closing.AuditExportAsync(from, to);
            var chart = (await company.GetAsync()).ChartOfAccounts;
            await Task.Run(() => GdpduExporter.Write(data, chart, folder));
            // The export is logged only after the files have been written, so a failed write
            // leaves no log entry.
            await closing.LogAuditExportAsync(data, folder);
        }, null))
        {
            SuccessMessage = string.Format(Culture, Strings.Reports_Audit_Done, folder);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void ShowOpenItems() => OpenItemsWindow.Show(services, OpenItemsWindow.Section.OpenItems);
}
