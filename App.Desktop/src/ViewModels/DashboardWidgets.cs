using App.Desktop.Resources;
using Wpf.Ui.Controls;

namespace App.Desktop.ViewModels;

/// <summary>
/// What a Start-page widget is and where it stands — the entries of the dashboard layout. The
/// order of cases is not a user order; the user keeps their order in the layout itself.
/// </summary>
public enum DashboardWidget
{
    /// <summary>
    /// Stored layouts name these cases, and Normalize drops any stored value that is no longer
    /// defined, so removing a case silently removes it from saved layouts.
    /// </summary>
    OpenInvoices,
    Overdue,
    RevenueMonth,
    RevenueYear,
    OpenOffers,
    ExpensesMonth,

    /// <summary>The guided steps to get going. Full width.</summary>
    NextSteps,

    /// <summary>The three main tasks. Full width.</summary>
    QuickActions,

    /// <summary>The last invoices. Half width.</summary>
    RecentInvoices,

    /// <summary>Revenue over time. Half width.</summary>
    RevenueChart,

    /// <summary>The next dates in the calendar, with a link into it.</summary>
    TodayAppointments,

    /// <summary>
    /// Title has no arm of its own for this case; its catch-all arm gives this title to this case
    /// and to any value without an arm. A new case therefore needs its own arm there.
    /// </summary>
    Kleinunternehmer,
}

/// <summary>
/// One entry of the Start page layout: which widget, and whether it is shown.
/// </summary>
public sealed record DashboardEntry(DashboardWidget Widget, bool Visible);

/// <summary>
/// The static shape of the Start page: which widgets exist, how they are grouped, and how a
/// stored layout from an older version is brought to the current set of widgets.
/// </summary>
public static class DashboardLayout
{
    /// <summary>
    /// The widgets in their default order.
    /// </summary>
    public static IReadOnlyList<DashboardEntry> Default { get; } =
    [
        new(DashboardWidget.QuickActions, true),
        new(DashboardWidget.NextSteps, true),
        new(DashboardWidget.TodayAppointments, true),

        new(DashboardWidget.RevenueMonth, true),
        new(DashboardWidget.RevenueYear, true),
        new(DashboardWidget.OpenOffers, true),
        new(DashboardWidget.OpenInvoices, true),
        new(DashboardWidget.Overdue, true),
        new(DashboardWidget.ExpensesMonth, true),

        new(DashboardWidget.RevenueChart, true),
        new(DashboardWidget.RecentInvoices, true),

        new(DashboardWidget.Kleinunternehmer, true),
    ];

    /// <summary>
    /// Restores a stored layout: unknown entries of older versions and duplicates are dropped,
    /// and widgets missing from the list are appended at the end in their default order.
    /// </summary>
    public static List<DashboardEntry> Normalize(IEnumerable<DashboardEntry> stored)
    {
        // A null stored layout yields the full default. Undefined values are dropped, and among
        // duplicates the first entry wins, including its visibility. For example, [Overdue hidden,
        // Overdue shown, 99] keeps only "Overdue hidden", and the other eleven widgets are
        // appended.
        var result = (stored ?? [])
            .Where(e => Enum.IsDefined(e.Widget))
            .DistinctBy(e => e.Widget)
            .ToList();

        // A widget new in this version lands at the end.
        result.AddRange(Default.Where(d => result.All(r => r.Widget != d.Widget)));

        // Appended widgets come from Default, so they are always visible. The result holds each
        // defined widget exactly once.
        return result;
    }

    /// <summary>
    /// Whether a widget is one of the count tiles of the Start page, which form their own group
    /// in the layout.
    /// </summary>
    public static bool IsTile(DashboardWidget widget) =>
        widget is DashboardWidget.RevenueMonth
            or DashboardWidget.RevenueYear
            or DashboardWidget.OpenOffers
            or DashboardWidget.OpenInvoices
            or DashboardWidget.Overdue
            or DashboardWidget.ExpensesMonth;

    /// <summary>
    /// Whether a widget takes half the width of the Start page.
    /// </summary>
    public static bool IsHalf(DashboardWidget widget) =>
        widget is DashboardWidget.RecentInvoices or DashboardWidget.RevenueChart;

    /// <summary>
    /// The widget's name as the Start page shows it — and as the user finds it again when they
    /// reorder the widgets, so it has to be the same title as on the card itself.
    /// </summary>
    public static string Title(DashboardWidget widget) => widget switch
    {
        DashboardWidget.OpenInvoices => Strings.Start_OpenInvoices,
        DashboardWidget.Overdue => Strings.Start_Overdue,
        DashboardWidget.RevenueMonth => Strings.Start_RevenueMonth,
        DashboardWidget.RevenueYear => Strings.Start_RevenueYear,
        DashboardWidget.OpenOffers => Strings.Start_OpenOffers,
        DashboardWidget.ExpensesMonth => Strings.Start_ExpensesMonth,
        DashboardWidget.NextSteps => Strings.Start_NextSteps,
        DashboardWidget.QuickActions => Strings.Start_QuickActions,
        DashboardWidget.RecentInvoices => Strings.Start_RecentInvoices,
        DashboardWidget.RevenueChart => Strings.Start_RevenueChart,
        DashboardWidget.TodayAppointments => Strings.Calendar_UpcomingTitle,
        _ => Strings.Start_Ku_Title,
    };
}

/// <summary>
/// One Start-page count widget, ready to show: a figure under a caption, with a color accent and
/// a command that opens its list.
/// </summary>
public sealed record DashboardTile(
    string Label,
    string Value,
    string? Hint,
    SymbolRegular Symbol,
    bool IsAlert,
    System.Windows.Input.ICommand Command,
    string ColorKey);
