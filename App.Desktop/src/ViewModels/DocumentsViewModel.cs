using System.Globalization;
using System.Windows;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.ViewModels;

/// <summary>Angebote liegen auf derselben <c>Document</c>-Zeile — darum
/// <c>IsOffers</c>: Filter, Beschriftung, Neu-Anlage.</summary>
public sealed partial class DocumentsViewModel : ObservableObject
{
    private readonly DocumentService _documents;
    private readonly DialogService _dialogs;
    private readonly UndoService _undo;
    private readonly IServiceProvider _services;

    public DocumentsViewModel(DocumentService documents, DialogService dialogs, UndoService undo, IServiceProvider services)
    {
        _documents = documents;
        _dialogs = dialogs;
        _undo = undo;
        _services = services;
    }

    public bool IsOffers { get; private set; }

    /// <summary>The document types the list shows: offers with their order confirmations, or invoices with their cancellations.</summary>
    private DocumentType[] Types => IsOffers
        ? [DocumentType.Offer, DocumentType.OrderConfirmation]
        : [DocumentType.Invoice, DocumentType.Cancellation];

    /// <summary>Sets the mode before the page reads the title; the status filter starts at "all".</summary>
    public void Initialize(bool offers)
    {
        IsOffers = offers;
        DocumentStatus[] statuses = offers
            ? [DocumentStatus.Draft, DocumentStatus.Finalized, DocumentStatus.Sent, DocumentStatus.Accepted, DocumentStatus.Rejected]
            : [DocumentStatus.Draft, DocumentStatus.Finalized, DocumentStatus.Sent, DocumentStatus.PartiallyPaid, DocumentStatus.Paid, DocumentStatus.Cancelled];
        StatusFilters = [new Option<DocumentStatus?>(null, Strings.Docs_FilterAll),
            .. statuses.Select(s => new Option<DocumentStatus?>(s, Options.Label(Options.DocumentStatuses, s)))];
        StatusFilter = StatusFilters[0];
    }

    public string Title => IsOffers ? Strings.Nav_Offers : Strings.Nav_Invoices;

    public string EmptyText => IsOffers ? Strings.Offers_Empty : Strings.Invoices_Empty;

    public string NewText => IsOffers ? Strings.Offers_New : Strings.Invoices_New;

    public string Description => IsOffers ? Strings.Desc_Offers : Strings.Desc_Invoices;

    public SymbolRegular HeaderSymbol => IsOffers ? SymbolRegular.ReceiptCube24 : SymbolRegular.Invoice24;

    public BulkObservableCollection<DocumentRow> Documents { get; } = new();

    public IReadOnlyList<Option<DocumentStatus?>> StatusFilters { get; private set; } = [];

    [ObservableProperty]
    public partial string Search { get; set; } = "";

    [ObservableProperty]
    public partial Option<DocumentStatus?>? StatusFilter { get; set; }

    [ObservableProperty]
    public partial DocumentRow? Selected { get; set; }

    [ObservableProperty]
    public partial string CountText { get; private set; } = "";

    [ObservableProperty]
    public partial bool IsEmpty { get; private set; }

    /// <summary>Meldet sich einmal schwach am Rückgängig-Dienst an, damit die Liste
    /// nach jeder Änderung dort neu lädt.</summary>
    private void ListenToUndo()
    {
        // Registration happens only once per instance, so repeated loads don't stack handlers. The
        // weak subscription keeps the undo service from holding this view model alive.
        if (_listensToUndo)
        {
            return;
        }

        _listensToUndo = true;
        WeakEventManager<UndoService, EventArgs>.AddHandler(_undo, nameof(UndoService.Changed), OnUndoChanged);
    }

    /// <summary>
    /// Any change reported by the undo service reloads the list, so rows that are hidden while an
    /// undo is pending reappear or vanish accordingly.
    /// </summary>
    private async void OnUndoChanged(object? sender, EventArgs e) => await LoadAsync();
    private bool _listensToUndo;

    public async Task LoadAsync()
    {
        ListenToUndo();
        // Filter changes are ignored until the first load has run, so setting the initial filter
        // doesn't start an extra query.
        _shown = true;

        IReadOnlyList<DocumentListItem> items = await _documents.ListAsync(Types, Search, StatusFilter?.Value);

        // Zeilen mit ausstehender Rückgängig-Aktion bleiben ausgeblendet.
        Documents.ReplaceAll(items.Where(i => !_undo.IsPending(i.Id)).Select(i => new DocumentRow(i)));

        // The count includes every returned item, even rows hidden by a pending undo. The total
        // adds only numbered documents that are neither cancelled nor orders, so unnumbered drafts
        // contribute nothing; a cancellation invoice is left out too, as its invoice already is.
        CountText = string.Format(
            Strings.Docs_Count,
            items.Count,
            items.Where(i => i.Number is not null && i.Status != DocumentStatus.Cancelled
                && i.Type is not (DocumentType.OrderConfirmation or DocumentType.Cancellation))
                .Sum(i => i.GrossTotal)
                .ToString("#,##0.00 €", CultureInfo.CurrentCulture));

        // Leer heißt hier: nichts angelegt — nicht bloß unter Suche oder Filter nichts gefunden.
        IsEmpty = items.Count == 0 && string.IsNullOrWhiteSpace(Search) && StatusFilter?.Value is null;
    }

    private bool _shown;

    /// <summary>
    /// A filter change triggers an immediate reload without the search delay, but only once the
    /// list has been shown.
    /// </summary>
    partial void OnStatusFilterChanged(Option<DocumentStatus?>? value)
    {
        if (_shown)
        {
            _ = LoadAsync();
        }
    }

    partial void OnSearchChanged(string value) => _ = ReloadDelayedAsync();

    private CancellationTokenSource? _searchDelay;

    /// <summary>
    /// Each keystroke cancels the previous wait, so the list loads only after 250 ms without
    /// typing. For example, three characters typed 100 ms apart produce a single load, 250 ms after
    /// the last one.
    /// </summary>
    private async Task ReloadDelayedAsync()
    {
        _searchDelay?.Cancel();
        CancellationTokenSource cts = _searchDelay = new CancellationTokenSource();

        try
        {
            // Cancellation surfaces here as an OperationCanceledException. It is swallowed because
            // a newer keystroke has taken over.
            await Task.Delay(TimeSpan.FromMilliseconds(250), cts.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private Task NewAsync() => CreateAsync(IsOffers ? DocumentType.Offer : DocumentType.Invoice, default);

    [RelayCommand]
    private Task NewFlatAsync() => CreateAsync(DocumentType.Invoice, InvoiceKind.Flat);

    public async Task CreateAsync(DocumentType type, InvoiceKind kind)
    {
        // NewAsync passes the default kind, so only NewFlatAsync produces a flat-rate draft.
        Document draft = await _documents.CreateDraftAsync(type, kind: kind);

        // Pauschal-Rechnungen beginnen mit einer gespeicherten Pauschalzeile zu 19 % MwSt.
        if (kind == InvoiceKind.Flat)
        {
            draft.Lines.Add(new DocumentLine
            {
                Position = 1,
                ShortText = "",
                Quantity = 1,
                UnitName = "pauschal",
                UnitCode = "LS",
                ItemType = LineItemType.Other,
                VatRate = 19,
            });
            // The line is saved before the editor opens, because the editor receives only the id
            // and would otherwise not see the line.
            await _documents.SaveDraftAsync(draft);
        }

        DocumentEditorWindow.Open(_services, draft.Id);

        // The list reloads after the editor regardless of its result, so the new draft appears.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task OpenAsync(DocumentRow? row)
    {
        row ??= Selected;
        // The list reloads only when the editor reports true.
        if (row is not null && DocumentEditorWindow.Open(_services, row.Item.Id))
        {
            await LoadAsync();
        }
    }

    // --- In Rechnung umwandeln ---

    [RelayCommand]
    private async Task ConvertToInvoiceAsync(DocumentRow? row)
    {
        row ??= Selected;
        if (row is null || !row.CanConvertToInvoice)
        {
            return;
        }

        Document? offer = await _documents.GetAsync(row.Item.Id);
        if (offer is null)
        {
            return;
        }

        // An empty set means no optional lines are carried into the invoice.
        IReadOnlyCollection<Guid> includeOptional = [];

        List<DocumentLine> optional = offer.Lines.Where(l => l.Kind is LineKind.Optional or LineKind.Alternative).ToList();
        if (optional.Count > 0)
        {
            // Auch abbrechen: ein versehentliches Umwandeln soll nichts anlegen.
            IReadOnlyCollection<Guid>? choice = OptionalLinesWindow.Ask(optional);
            if (choice is null)
            {
                return;
            }

            includeOptional = choice;
        }

        try
        {
            // Validation errors from deriving or cancelling are shown as one message per line. The
            // list reloads in both cases.
            Document invoice = await _documents.DeriveAsync(offer.Id, DocumentType.Invoice, includeOptional);
            DocumentEditorWindow.Open(_services, invoice.Id);
        }
        catch (Core.Validation.DomainValidationException ex)
        {
            await _dialogs.ShowErrorAsync(string.Join(Environment.NewLine, ex.Errors.Select(e => e.Message)));
        }

        await LoadAsync();
    }

    /// <summary>Wiedervorlagen im eigenen Fenster; danach lädt die Liste neu, wenn das
    /// Fenster es meldet.</summary>
    [RelayCommand]
    private async Task FollowUpAsync()
    {
        if (FollowUpWindow.Open(_services))
        {
            await LoadAsync();
        }
    }

    // --- Stornieren ---

    [RelayCommand]
    private async Task CorrectAsync(DocumentRow? row)
    {
        row ??= Selected;
        // The confirmation is asked only when the row can be cancelled, because the conditions
        // short-circuit.
        if (row is null || !row.CanCorrect ||
            !await _dialogs.ConfirmAsync(Strings.Doc_CorrectTitle, string.Format(Strings.Doc_CorrectQuestion, row.Item.Number), Strings.Doc_CorrectConfirm))
        {
            return;
        }

        try
        {
            Document storno = await _documents.CreateCorrectionAsync(row.Item.Id);
            DocumentEditorWindow.Open(_services, storno.Id);
        }
        catch (Core.Validation.DomainValidationException ex)
        {
            await _dialogs.ShowErrorAsync(string.Join(Environment.NewLine, ex.Errors.Select(e => e.Message)));
        }

        await LoadAsync();
    }

    // --- Zahlungen ---

    /// <summary>Opens the payment dialog of a finalised invoice, a settled one too, so its
    /// payments can be seen and a wrong one deleted; open items list only unsettled invoices.</summary>
    [RelayCommand]
    private async Task RecordPaymentAsync(DocumentRow? row)
    {
        row ??= Selected;
        if (row is null || !row.CanCorrect || await _documents.GetAsync(row.Item.Id) is not { } invoice)
        {
            return;
        }

        if (await PaymentWindow.AskAsync(_services, invoice) is not null)
        {
            await LoadAsync();
        }
    }

    // --- Bank ---

    [RelayCommand]
    private async Task BankImportAsync()
    {
        // Der Bankimport hängt an der Kostenrechnung und kann durch die Lizenz gesperrt sein.
        if (_services.GetService<Core.Licensing.IFeatureGate>() is { } gate && gate.BlockedReason(Core.Licensing.ProductFeature.Costing) is { } reason)
        {
            await _dialogs.ShowInfoAsync(Strings.Costing_ProTitle, reason);
            return;
        }

        // A null result means the import dialog was closed without importing, so nothing reloads
        // and no summary is shown.
        BankImportResult? result = await BankImportWindow.ShowAsync(_services, null);
        if (result is null)
        {
            return;
        }

        await LoadAsync();
        await _dialogs.ShowInfoAsync(
            Strings.Bank_ImportTitle,
            string.Format(CultureInfo.CurrentCulture, Strings.Bank_Done,
                result.Payments, result.Amount.ToString("#,##0.00 €", CultureInfo.CurrentCulture), result.Ignored));
    }

    // --- Verkauf ---

    /// <summary>Öffnet die offenen Posten; danach lädt die Liste neu, wenn das Fenster
    /// es meldet.</summary>
    [RelayCommand]
    private async Task OpenItemsAsync()
    {
        if (OpenItemsWindow.Show(_services, OpenItemsWindow.Section.OpenItems))
        {
            await LoadAsync();
        }
    }
}
