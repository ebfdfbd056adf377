/*
 * Builds a customer file screen: header text, revenue and payment figures, and lists of the
 * customer's documents and projects. LoadAsync fetches the customer, derives CustomerFigures from
 * the analytics documents, formats them into display strings, and then refills both collections.
 * The commands open editor or project windows for this customer and call LoadAsync again with the
 * stored id. The customer editor only triggers that reload when its Open call returns true.
 * LoadAsync must run before any command, since the commands rely on the id it stores.
 */
namespace App.Desktop.ViewModels;

using App.Core.Domain;
using App.Core.Reports;
using App.Data.Services;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using System.Collections.ObjectModel;
using System.Globalization;

/// <summary>
/// Kundenakte: Kopf, Auswertung und Beziehung — alle Belege,
/// Projekte, neuer Beleg mit dem Kunden vorbelegt.
/// </summary>
public sealed partial class CustomerFileViewModel : ObservableObject
{
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
    private readonly AnalyticsService analytics;
    private readonly ProjectService projects;
    private readonly CustomerService customers;
    private readonly DocumentService documents;
    private readonly IServiceProvider services;
    /// <summary>
    /// Set by LoadAsync and reused by every command; it stays Guid.Empty until the first load.
    /// </summary>
    private Guid _customerId;

    public CustomerFileViewModel(AnalyticsService analytics, ProjectService projects, CustomerService customers, DocumentService documents, IServiceProvider services)
    {
        this.analytics = analytics;
        this.projects = projects;
        this.customers = customers;
        this.documents = documents;
        this.services = services;
    }

    public ObservableCollection<ProjectDocumentItem> Documents { get; } = [];
    public ObservableCollection<ProjectRow> Projects { get; } = [];

    [ObservableProperty] public partial string Name { get; private set; } = "";
    [ObservableProperty] public partial string Number { get; private set; } = "";
    [ObservableProperty] public partial string ContactLine { get; private set; } = "";
    [ObservableProperty] public partial string Since { get; private set; } = "";

    [ObservableProperty] public partial string RevenueYear { get; private set; } = "";
    [ObservableProperty] public partial string RevenueTotal { get; private set; } = "";
    [ObservableProperty] public partial string OpenAmount { get; private set; } = "";
    [ObservableProperty] public partial string OpenHint { get; private set; } = "";
    [ObservableProperty] public partial bool HasOverdue { get; private set; }
    [ObservableProperty] public partial string OffersValue { get; private set; } = "";
    [ObservableProperty] public partial string OffersHint { get; private set; } = "";
    [ObservableProperty] public partial string PaymentDays { get; private set; } = "";
    [ObservableProperty] public partial string PaymentHint { get; private set; } = "";

    [ObservableProperty] public partial ProjectDocumentItem? SelectedDocument { get; set; }
    [ObservableProperty] public partial ProjectRow? SelectedProject { get; set; }

    /// <summary>
    /// These flags are computed from the collection counts and raise no notification themselves, so
    /// LoadAsync signals them after refilling.
    /// </summary>
    public bool HasNoDocuments => Documents.Count == 0;
    public bool HasNoProjects => Projects.Count == 0;

    public string Title => string.Format(Culture, Strings.CustomerFile_Title, Name);

    public async Task LoadAsync(Guid customerId)
    {
        _customerId = customerId;
        // A missing customer throws InvalidOperationException, which reaches the caller of
        // LoadAsync, including the commands that reload.
        var customer = await this.customers.GetAsync(customerId) ?? throw new InvalidOperationException($"Customer {customerId} not found");
        Name = customer.DisplayName;
        Number = string.Format(Culture, Strings.CustomerFile_Number, customer.Number);
        // Blank parts are dropped so no dangling comma appears. With an empty postal code and
        // city, " ".Trim() gives "", which is filtered out, leaving only the street.
        var address = string.Join(", ",
            new[] { customer.BillingAddress.Street, $"{customer.BillingAddress.PostalCode} {customer.BillingAddress.City}".Trim() }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Joins address, phone and email with a dot separator, skipping blanks; if all are blank
        // the line is "".
        ContactLine = string.Join("  ·  ",
            new[] { address, customer.Phone, customer.Email }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Title is derived from Name and has no notification of its own, so it is raised here.
        OnPropertyChanged(nameof(Title));

        // The same reference date goes to the analytics query and to CustomerFigures, so both
        // judge overdue and current-year values alike.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var all = await analytics.CustomerDocumentsAsync(customerId, today);
        var figures = CustomerFigures.Of(all, today);
        // A known start date shows as month/year with a two-digit month; null falls back to the
        // new-customer text.
        Since = figures.CustomerSince is { } s ? string.Format(Culture, Strings.CustomerFile_Since, s.ToString("MM/yyyy", Culture)) : Strings.CustomerFile_New;

        RevenueYear = Money(figures.RevenueThisYear);
        RevenueTotal = string.Format(Culture, Strings.CustomerFile_RevenueTotal, Money(figures.RevenueTotal));
        OpenAmount = Money(figures.OpenGross);
        // The overdue hint and flag only apply when OverdueGross is above zero; zero or less gives
        // the nothing-overdue text.
        OpenHint = figures.OverdueGross > 0 ? string.Format(Culture, Strings.CustomerFile_Overdue, Money(figures.OverdueGross)) : Strings.CustomerFile_NothingOverdue;
        HasOverdue = figures.OverdueGross > 0;
        OffersValue = Money(figures.OpenOffersNet);
        OffersHint = string.Format(Culture, Strings.CustomerFile_OpenOffers, figures.OpenOffers);
        var days = figures.AveragePaymentDays;
        // With no average payment time, a dash and the no-payments hint are shown instead of a day
        // count.
        PaymentDays = days is { } d ? string.Format(Culture, Strings.CustomerFile_Days, d) : "–";
        PaymentHint = days is null ? Strings.CustomerFile_NoPayments : Strings.CustomerFile_PaymentHint;

        Documents.Clear();
        foreach (var document in all)
        {
            // Each analytics record is copied into a row in the order returned, replacing the
            // previous list.
            Documents.Add(new ProjectDocumentItem(new ProjectDocumentRow(
                document.Id, document.Type, document.Kind, document.Status,
                document.Number, document.Date, document.Subject,
                document.Net, document.Gross, document.Open, document.IsOverdue)));
        }

        Projects.Clear();
        // The project list is filtered here by CustomerId, keeping only this customer's projects.
        foreach (var project in (await this.projects.ListAsync(null, true)).Where(p => p.CustomerId == customerId))
        {
            Projects.Add(new ProjectRow(project));
        }

        OnPropertyChanged(nameof(HasNoDocuments));
        OnPropertyChanged(nameof(HasNoProjects));
    }

    /// <summary>
    /// Rounds to whole units with group separators from the current culture: 1234.5 becomes "1,235
    /// €" under en-US and "1.235 €" under de-DE.
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0 €", Culture);

    [RelayCommand]
    private Task NewOfferAsync() => NewDocumentAsync(DocumentType.Offer);

    [RelayCommand]
    private Task NewInvoiceAsync() => NewDocumentAsync(DocumentType.Invoice);

    private async Task NewDocumentAsync(DocumentType type)
    {
        // The draft is pre-filled with the loaded customer; the reload afterwards lets the
        // document list pick it up.
        var document = await documents.CreateDraftAsync(type, customerId: _customerId);
        Views.DocumentEditorWindow.Open(services, document.Id);
        await LoadAsync(_customerId);
    }

    [RelayCommand]
    private async Task OpenDocumentAsync(ProjectDocumentItem? item)
    {
        // An explicit argument wins over the current selection; with neither, the command does
        // nothing.
        item ??= SelectedDocument;
        if (item is null)
        {
            return;
        }

        Views.DocumentEditorWindow.Open(services, item.Row.Id);
        await LoadAsync(_customerId);
    }

    [RelayCommand]
    private async Task OpenProjectAsync(ProjectRow? row)
    {
        row ??= SelectedProject;
        if (row is null)
        {
            return;
        }

        Views.ProjectWindow.Open(services, row.Item.Id);
        await LoadAsync(_customerId);
    }

    [RelayCommand]
    private async Task EditCustomerAsync()
    {
        // Only a true result from the editor leads to a reload of header, figures and lists.
        if (Views.CustomerEditorWindow.Open(services, _customerId))
        {
            await LoadAsync(_customerId);
        }
    }
}
