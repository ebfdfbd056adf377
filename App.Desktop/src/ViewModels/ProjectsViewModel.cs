/*
 * Builds the project list screen: one formatted row per project plus summary figures for order
 * value, open amounts and margin. LoadAsync fetches every project, closed ones included, and drops
 * those the undo service holds as pending. It computes the totals from that full list and only
 * then filters the rows by the closed toggle and the search term. Search edits reload after a 250
 * ms pause, the closed toggle reloads at once, and each Changed event from the undo service
 * reloads too. That subscription is made on the first LoadAsync call.
 */
using App.Core.Domain;
using App.Core.Licensing;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>Listenzeile mit fertig formatierten Zahlen.</summary>
public sealed record ProjectRow(ProjectListItem Item)
{
    public string StatusText => ProjectTexts.Status(Item.Status);

    public Views.Controls.StatusKind StatusKind => Options.ProjectStatusKind(Item.Status);

    /// <summary>Kunde und Standort als eine Zeile unter dem Namen.</summary>
    public string Subtitle => string.Join("  ·  ",
        new[] { Item.CustomerName, Item.SiteText }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Only an exact zero shows the dash, so a negative order value is still printed as money.
    /// </summary>
    public string OrderText => Item.Figures.OrderNet != 0 ? ProjectTexts.MoneyShort(Item.Figures.OrderNet) : "–";

    public string RevenueText => Item.Figures.RevenueNet != 0 ? ProjectTexts.MoneyShort(Item.Figures.RevenueNet) : "–";

    public string OpenText => Item.Figures.OpenGross != 0 ? ProjectTexts.MoneyShort(Item.Figures.OpenGross) : "–";

    public bool HasOpen => Item.Figures.OpenGross > 0;

    /// <summary>
    /// A missing percentage counts as 0, and values are clamped for the bar, so 130 becomes 100 and
    /// -5 becomes 0.
    /// </summary>
    public double Progress => (double)Math.Clamp(Item.Figures.InvoicedPercent ?? 0, 0, 100);

    /// <summary>
    /// The text keeps the unclamped percentage; a null value means no order exists yet.
    /// </summary>
    public string ProgressText => Item.Figures.InvoicedPercent is { } p
        ? string.Format(ProjectTexts.Culture, Strings.Projects_Invoiced, p)
        : Strings.Projects_NoOrderYet;

    /// <summary>
    /// Without a planned end the text reads as a start date only, instead of a range.
    /// </summary>
    public string DatesText => Item.PlannedEnd is { } end
        ? string.Format(ProjectTexts.Culture, Strings.Projects_DatesRange,
            Item.StartDate.ToString("dd.MM.yyyy", ProjectTexts.Culture), end.ToString("dd.MM.yyyy", ProjectTexts.Culture))
        : string.Format(ProjectTexts.Culture, Strings.Projects_DatesSince,
            Item.StartDate.ToString("dd.MM.yyyy", ProjectTexts.Culture));

    public override string ToString() => $"{Item.Number} {Item.Name} {StatusText}";
}

/// <summary>ViewModel der Projektliste.</summary>
public sealed partial class ProjectsViewModel : ObservableObject
{
    private readonly ProjectService service;
    private readonly IFeatureGate features;
    private readonly DialogService dialogs;
    private readonly UndoService undo;
    private readonly IServiceProvider services;

    public ProjectsViewModel(ProjectService service, IFeatureGate features, DialogService dialogs, UndoService undo,
        IServiceProvider services)
    {
        this.service = service;
        this.features = features;
        this.dialogs = dialogs;
        this.undo = undo;
        this.services = services;
    }

    /// <summary>
    /// Holds the pending search delay so the next keystroke can cancel it.
    /// </summary>
    private CancellationTokenSource? _searchDelay;
    private bool _listensToUndo;

    /// <summary>
    /// The flag makes sure the handler is attached only once, even though every LoadAsync call
    /// comes through here.
    /// </summary>
    private void ListenToUndo()
    {
        if (_listensToUndo) return;
        _listensToUndo = true;
        System.Windows.WeakEventManager<UndoService, EventArgs>.AddHandler(undo, nameof(UndoService.Changed), OnUndoChanged);
    }

    /// <summary>
    /// Any change in the undo service, such as an entry becoming pending or being restored,
    /// rebuilds the list.
    /// </summary>
    private async void OnUndoChanged(object? sender, EventArgs e) => await LoadAsync();

    public BulkObservableCollection<ProjectRow> Projects { get; } = new();

    [ObservableProperty] private string search = "";
    [ObservableProperty] private bool showClosed;
    [ObservableProperty] private ProjectRow? selected;
    [ObservableProperty] public partial string ActiveCount { get; private set; } = "";
    [ObservableProperty] public partial string OrderValue { get; private set; } = "";
    [ObservableProperty] public partial string OpenValue { get; private set; } = "";
    [ObservableProperty] public partial string MarginValue { get; private set; } = "";
    [ObservableProperty] public partial string MarginHint { get; private set; } = "";
    [ObservableProperty] public partial bool IsEmpty { get; private set; }
    [ObservableProperty] public partial string CountText { get; private set; } = "";

    public string? ProHint => features.BlockedReason(ProductFeature.Projects);
    public bool CanCreate => ProHint is null;

    public async Task LoadAsync()
    {
        ListenToUndo();
        // Einträge, die im Rückgängig-Dienst vorgemerkt sind, bleiben ausgeblendet.
        var all = (await service.ListAsync(null, true))
            .Where(p => !undo.IsPending(p.Id))
            .ToList();
        // „Aktive Aufträge" und der Auftragswert zählen nur laufende Projekte.
        var active = all.Where(p => p.Status is not (ProjectStatus.Completed or ProjectStatus.Cancelled)).ToList();
        ActiveCount = active.Count.ToString(ProjectTexts.Culture);
        // Only the part not yet billed counts, floored at zero: an order of 10,000 with 12,000
        // revenue adds 0, not -2,000.
        OrderValue = ProjectTexts.MoneyShort(active.Sum(
            p => Math.Max(p.Figures.OrderNet - p.Figures.RevenueNet, 0)));
        // Open amounts, margin and revenue are summed over all projects, including completed and
        // cancelled ones.
        OpenValue = ProjectTexts.MoneyShort(all.Sum(p => p.Figures.OpenGross));
        var margin = all.Sum(p => p.Figures.MarginNet);
        var revenue = all.Sum(p => p.Figures.RevenueNet);
        MarginValue = ProjectTexts.MoneyShort(margin);
        // Zero revenue takes the hint text and avoids dividing by zero; margin 2,000 on revenue
        // 8,000 gives 25.0.
        MarginHint = revenue == 0 ? Strings.Projects_MarginNoRevenue
            : string.Format(ProjectTexts.Culture, Strings.Projects_MarginHint, Math.Round(margin / revenue * 100, 1),
                ProjectTexts.MoneyShort(revenue));

        var term = Search.Trim();
        // The search ignores case and matches number, name, customer or site; a missing site is
        // treated as empty.
        var shown = all
            .Where(p => ShowClosed || p.Status is not (ProjectStatus.Completed or ProjectStatus.Cancelled))
            .Where(p => term.Length == 0
                || p.Number.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || p.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || p.CustomerName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (p.SiteText ?? "").Contains(term, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        Projects.ReplaceAll(shown.Select(p => new ProjectRow(p)));
        // Shows the visible count next to the total after the undo filter, for example 3 of 12.
        CountText = string.Format(ProjectTexts.Culture, Strings.Projects_Count, shown.Count, all.Count);
        // Based on the unfiltered list, so a search with no hits does not show the empty state.
        IsEmpty = all.Count == 0;
        // Raised on every load because the feature gate's answer is read again on each access.
        OnPropertyChanged(nameof(ProHint));
        OnPropertyChanged(nameof(CanCreate));
    }

    /// <summary>
    /// The returned task is discarded; cancellation is handled inside ReloadDelayedAsync.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = ReloadDelayedAsync();
    partial void OnShowClosedChanged(bool value) => _ = LoadAsync();

    private async Task ReloadDelayedAsync()
    {
        // Cancelling the previous delay makes only the last of several quick edits run LoadAsync.
        _searchDelay?.Cancel();
        var delay = _searchDelay = new CancellationTokenSource();
        try { await Task.Delay(250, delay.Token); await LoadAsync(); }
        catch (OperationCanceledException) { /* weitere Eingabe kam dazwischen */ }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        // When the feature is blocked, the reason is shown in a dialog and no window opens.
        if (ProHint is { } hint) { await dialogs.ShowInfoAsync(Strings.Projects_ProTitle, hint); return; }
        ProjectWindow.Open(services);
        // Reloads once Open returns, so the list reflects changes made in the window.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task OpenAsync(ProjectRow? row)
    {
        // Uses the current selection when the command has no parameter, and does nothing if
        // neither is set.
        row ??= Selected;
        if (row is null) return;
        ProjectWindow.Open(services, row.Item.Id);
        await LoadAsync();
    }
}
