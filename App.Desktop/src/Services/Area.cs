/*
 * Defines the app's navigation structure as static data: titled groups of sections for the main
 * menu plus a separate footer list, where each section carries a title, an icon, an area, an
 * optional product feature and one or more tabs naming page types. AppSections.All flattens the
 * group sections and then the footer in declaration order, and Of searches that list for the first
 * section whose tabs include a given page type. Every section built here comes from
 * AppSection.Page, so each has exactly one tab whose title matches the section title.
 */
using System.Linq;
using System.Collections.Generic;
using App.Core.Licensing;
using App.Desktop.Resources;
using App.Desktop.Views.Pages;
using Wpf.Ui.Controls;

namespace App.Desktop.Services;

/// <summary>
/// A tab pairs a display title with the Type of the page it shows.
/// </summary>
public sealed record SectionTab(string Title, System.Type PageType);

/// <summary>
/// MainPage reads Tabs[0], so Tabs must hold at least one entry or MainPage throws; Feature stays
/// null unless a caller sets it, as the Projects and Calendar sections do with a with expression.
/// </summary>
public sealed record AppSection(
    string Title,
    SymbolRegular Symbol,
    AppArea Area,
    IReadOnlyList<SectionTab> Tabs,
    ProductFeature? Feature = null)
{
    /// <summary>
    /// Die thematische Übersichtsseite des Bereichs.
    /// </summary>
    public System.Type MainPage => Tabs[0].PageType;

    /// <summary>
    /// Builds a resource key from the enum name, e.g. AppArea.Customers gives
    /// "Brand.Area.Customers"; sections that share an area, such as Settings and Help, share one
    /// key.
    /// </summary>
    public string ColorKey => $"Brand.Area.{Area}";

    /// <summary>
    /// Compares Type by exact identity, so a subclass of a tab's page type does not match.
    /// </summary>
    public bool Contains(System.Type pageType) => Tabs.Any(t => t.PageType == pageType);

    /// <summary>
    /// Creates a single-tab section whose tab reuses the section title, with Feature left at its
    /// null default.
    /// </summary>
    public static AppSection Page(string title, SymbolRegular symbol, AppArea area,
        System.Type pageType) => new(title, symbol, area, [new SectionTab(title, pageType)]);
}

/// <summary>
/// A titled menu group that keeps its sections in display order.
/// </summary>
public sealed record AppSectionGroup(string Title, IReadOnlyList<AppSection> Sections);

/// <summary>
/// Die saubere Informationsarchitektur: jede App-Seite genau einmal,
/// eingebettet in thematische Oberflächen — Abschnitte im Menü, Seiten als Inhaltsreiter.
/// </summary>
public static class AppSections
{
    /// <summary>
    /// Several sections can share one AppArea, as Projects and Calendar do, and then resolve to the
    /// same color key.
    /// </summary>
    public static IReadOnlyList<AppSectionGroup> Groups { get; } =
    [
        new(Strings.Area_Start,
            [AppSection.Page(Strings.Nav_Start, SymbolRegular.Home24, AppArea.Start,
                typeof(StartPage))]),
        new(Strings.Area_Customers,
            [AppSection.Page(Strings.Nav_Customers, SymbolRegular.People24, AppArea.Customers,
                typeof(CustomersPage))]),
        new(Strings.Area_Projects,
        [
            AppSection.Page(Strings.Nav_Projects, SymbolRegular.TaskListSquareLtr24,
                AppArea.Projects, typeof(ProjectsPage)) with { Feature = ProductFeature.Projects },
            AppSection.Page(Strings.Nav_Calendar, SymbolRegular.CalendarMonth24,
                AppArea.Projects, typeof(CalendarPage)) with { Feature = ProductFeature.Calendar },
        ]),
        new(Strings.Area_Documents,
        [
            AppSection.Page(Strings.Nav_Offers, SymbolRegular.Quote24,
                AppArea.Documents, typeof(OffersPage)),
            AppSection.Page(Strings.Nav_Invoices, SymbolRegular.ReceiptMoney24,
                AppArea.Documents, typeof(InvoicesPage)),
        ]),
        new(Strings.Area_Catalog,
            [AppSection.Page(Strings.Nav_Catalog, SymbolRegular.Cube24, AppArea.Catalog,
                typeof(CatalogPage))]),
        new(Strings.Area_Bookkeeping,
        [
            AppSection.Page(Strings.Nav_Expenses, SymbolRegular.ReceiptCube24,
                AppArea.Bookkeeping, typeof(ExpensesPage)),
            AppSection.Page(Strings.Nav_MonthClosing, SymbolRegular.CalendarDay24,
                AppArea.Bookkeeping, typeof(MonthClosingPage)),
        ]),
        new(Strings.Area_Reports,
            [AppSection.Page(Strings.Nav_Reports, SymbolRegular.ChartMultiple24,
                AppArea.Reports, typeof(ReportsPage))])
    ];

    /// <summary>
    /// Settings and Help sit outside the groups but are still included in All.
    /// </summary>
    public static IReadOnlyList<AppSection> Footer { get; } =
    [
        AppSection.Page(Strings.Nav_Settings, SymbolRegular.Settings24, AppArea.Settings,
            typeof(SettingsPage)),
        AppSection.Page(Strings.Nav_Help, SymbolRegular.ChatHelp24, AppArea.Settings,
            typeof(HelpPage)),
    ];

    /// <summary>
    /// Must stay declared after Groups and Footer: static initializers run in textual order, and an
    /// earlier position would read them before they are assigned.
    /// </summary>
    public static IReadOnlyList<AppSection> All { get; } =
        [.. Groups.SelectMany(g => g.Sections), .. Footer];

    /// <summary>
    /// Der Abschnitt, der eine Seite enthält.
    /// </summary>
    public static AppSection? Of(System.Type pageType) =>
        All.FirstOrDefault(s => s.Contains(pageType));
}
