/*
 * Backs a dialog that shows how far an order has been invoiced and, per run, creates a progress or
 * partial invoice or confirms a full or final one. LoadAsync must run first: it fetches the
 * billing state and invoice details from DocumentService, then fills the display texts, the
 * invoice list and the position rows, and sets the mode last. The mode flags, the progress inputs
 * and the position rows feed previews computed from the stored state. CreateAsync checks the input
 * for the current mode, calls the service, records CreatedId or Confirmed, and raises
 * CloseRequested.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using App.Core.Billing;
using App.Core.Calculation;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Views.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// Zeigt den Abrechnungsstand eines Auftrags und erzeugt genau eine
/// Rechnung je Lauf.
///
/// Aufbau je nach <see cref="Mode"/>: Abschlag hat Wert und Art
/// (Prozent oder Betrag, optional kumulativ), Teilrechnung führt die
/// Mengen je Position. Alles in einer Maske, damit der Kontext gleich bleibt.
/// </summary>
public sealed partial class BillingViewModel : EditorViewModel
{
    /// <summary>
    /// Captured once when the type initializes; every parse and format in this class uses this
    /// instance, so a later change of the thread culture is not picked up.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    private readonly DocumentService documents;

    private Document _order;
    /// <summary>
    /// Stays null until LoadAsync has run, and ProgressPreview falls back to a hint while it is
    /// null.
    /// </summary>
    private OrderBillingState? _state;

    public BillingViewModel(DocumentService documents)
    {
        this.documents = documents;
        _order = new();
        Invoices = [];
        Positions = [];
    }

    // --- Stand -------------------------------------------------------

    /// <summary>Fertig gestellte und Entwurfs-Rechnungen zum Auftrag.</summary>
    public ObservableCollection<BilledInvoiceRow> Invoices { get; }

    /// <summary>Positionen mit ihrem Abrechnungsstand für die Teilrechnung.</summary>
    public ObservableCollection<PartialPositionRow> Positions { get; }

    /// <summary>
    /// Abrechnungsart. Ändert den Aufbau der Maske: Anzahlung, Fortschritt und
    /// Teilrechnung sind verschiedene Merkmale, die es auf einer Rechnung
    /// vermischt nicht gibt. Hat der Auftrag schon eine Schlussrechnung, wird
    /// der Modus beim Laden übersteuert (<see cref="LoadAsync"/>).
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFull), nameof(IsProgress), nameof(IsPartial),
        nameof(IsFinal), nameof(CreateText))]
    public partial BillingMode Mode { get; set; } = BillingMode.Progress;

    /// <summary>
    /// The four flags act like radio buttons. Setting one to false is ignored, so only the checked
    /// button changes Mode, and Mode's notifications refresh all four.
    /// </summary>
    public bool IsFull
    {
        get => Mode == BillingMode.Full;
        set { if (value) Mode = BillingMode.Full; }
    }

    public bool IsProgress
    {
        get => Mode == BillingMode.Progress;
        set { if (value) Mode = BillingMode.Progress; }
    }

    public bool IsPartial
    {
        get => Mode == BillingMode.Partial;
        set { if (value) Mode = BillingMode.Partial; }
    }

    public bool IsFinal
    {
        get => Mode == BillingMode.Final;
        set { if (value) Mode = BillingMode.Final; }
    }

    /// <summary>
    /// Final and any mode not listed fall through to the final-invoice label.
    /// </summary>
    public string CreateText => Mode switch
    {
        BillingMode.Full => Strings.Billing_CreateFull,
        BillingMode.Progress => Strings.Billing_CreateProgress,
        BillingMode.Partial => Strings.Billing_CreatePartial,
        _ => Strings.Billing_CreateFinal,
    };

    [ObservableProperty] public partial string OrderTitle { get; private set; } = "";
    [ObservableProperty] public partial string OrderNetText { get; private set; } = "";
    [ObservableProperty] public partial string BilledText { get; private set; } = "";
    [ObservableProperty] public partial string OpenText { get; private set; } = "";
    [ObservableProperty] public partial double BilledPercent { get; private set; }
    [ObservableProperty] public partial string BilledPercentText { get; private set; } = "";
    [ObservableProperty] public partial string StateHint { get; private set; } = "";

    /// <summary>Abschlussrechnung vorhanden. Damit ist der Abrechnungsfluss beendet.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanBillParts))]
    public partial bool HasFinal { get; private set; }

    /// <summary>Teilabrechnungen sind nur möglich, solange keine Schlussrechnung besteht.</summary>
    public bool CanBillParts => !HasFinal;

    public bool HasInvoices => Invoices.Count > 0;

    // --- Anzahlung und Fortschritt ------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProgressPreview), nameof(IsAmount))]
    public partial bool IsPercent { get; set; } = true;

    /// <summary>
    /// Writes go through the generated IsPercent setter, so ProgressPreview and IsAmount are
    /// notified as well.
    /// </summary>
    public bool IsAmount { get => !IsPercent; set => IsPercent = !value; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProgressPreview))]
    public partial string ProgressValue { get; set; } = "";

    /// <summary>
    /// Kumulativ gibt der Wert den erreichten Gesamtstand an; die neue
    /// Rechnung deckt die Differenz zum bereits abgerechneten Netto.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProgressPreview), nameof(ValueLabel))]
    public partial bool IsCumulative { get; set; }

    public string ValueLabel => IsCumulative ? Strings.Billing_LevelLabel : Strings.Billing_ProgressLabel;

    /// <summary>
    /// Vorschau auf das Netto, das diese Rechnung abdecken würde, und den
    /// Abrechnungsstand danach.
    /// </summary>
    public string ProgressPreview
    {
        get
        {
            // Strips "%" and "€" so input like "10 %" parses. A missing state, unparseable text,
            // zero or a negative value gives no preview, only the cumulative hint when that option
            // is on.
            if (_state is null
                || !decimal.TryParse(ProgressValue.Replace("%", "").Replace("€", "").Trim(), NumberStyles.Number, Culture, out var value)
                || value <= 0)
                return IsCumulative ? Strings.Billing_CumulativeHint : "";

            // Percent is taken of the order net, e.g. 15 on an order net of 20,000.00 gives
            // 3,000.00 after DocumentCalculator.Round; an amount is used as typed.
            var net = IsPercent ? DocumentCalculator.Round(_state.OrderNet * value / 100m) : value;

            // Cumulative treats net as the target level: at 40 % of 20,000.00 with 3,000.00
            // already billed, the invoice covers 8,000.00 − 3,000.00 = 5,000.00. Otherwise net is
            // added, and the preview shows billed-after against the order net.
            return IsCumulative
                ? string.Format(Culture, Strings.Billing_CumulativePreview, Money(net), Money(_state.BilledNet), Money(net - _state.BilledNet))
                : string.Format(Culture, Strings.Billing_ProgressPreview, Money(net), Money(_state.BilledNet + net), Money(_state.OrderNet));
        }
    }

    // --- Teilrechnung -------------------------------------------------

    /// <summary>Summe der Positionsbeträge der Teilrechnung.</summary>
    [ObservableProperty] public partial string PartialTotal { get; private set; } = "";

    // --- Schlussrechnung ----------------------------------------------

    [ObservableProperty] public partial string FinalText { get; private set; } = "";

    /// <summary>Id der angelegten Rechnung, der Aufrufer öffnet sie.</summary>
    public Guid? CreatedId { get; private set; }

    public event EventHandler? CloseRequested;

    // --- Laden ----------------------------------------------------------------

    public async Task LoadAsync(Document order, BillingMode mode)
    {
        _order = order;
        var (state, details) = await documents.GetBillingStateAsync(order.Id);
        _state = state;

        OrderTitle = string.Format(Culture, Strings.Billing_OrderTitle,
            Options.DocumentTitle(order), order.Number);
        OrderNetText = Money(state.OrderNet);

        BilledText = Money(state.BilledNet);
        OpenText = Money(state.OpenNet);

        // The clamp keeps the bar within 0..100, while the text still shows the unclamped value,
        // e.g. 112 %.
        BilledPercent = (double)Math.Clamp(state.BilledPercent, 0, 100);
        BilledPercentText = string.Format(Culture, Strings.Billing_BilledPercent, state.BilledPercent);

        HasFinal = state.HasFinal;
        // An existing final invoice takes precedence over the drafts hint; with neither, the hint
        // is cleared.
        StateHint = state.HasFinal
            ? Strings.Billing_FinalExists
            : state.HasDrafts ? Strings.Billing_DraftsExist : null;

        Invoices.Clear();
        foreach (var item in details)
        {
            var invoice = item.Invoice;
            // Drafts are neutral. For finalized invoices the arms are tried in order, so a paid
            // invoice past its due date still shows as paid, and overdue is checked against
            // today's date.
            var (status, kind) = invoice.IsFinalized switch
            {
                false => (Strings.DocStatus_Draft, StatusKind.Neutral),
                _ => item.State switch
                {
                    { IsPaid: true } => (Options.Label(Options.DocumentStatuses, DocumentStatus.Paid), StatusKind.Success),
                    { IsPartiallyPaid: true } => (Options.Label(Options.DocumentStatuses, DocumentStatus.PartiallyPaid), StatusKind.Warning),
                    _ when item.State.IsOverdue(DateOnly.FromDateTime(DateTime.Today)) => (Strings.DocStatus_Overdue, StatusKind.Danger),
                    _ => (Strings.Billing_Unpaid, StatusKind.Info),
                },
            };

            // A missing number shows the draft text. The cumulative suffix appears only on
            // progress invoices that carry deductions.
            Invoices.Add(new BilledInvoiceRow(
                $"{Options.KindLabel(invoice.Kind)} {invoice.Number ?? Strings.DocStatus_Draft}",
                invoice.Date.ToString("dd.MM.yyyy", Culture)
                    + (invoice.Deductions.Count > 0 && invoice.Kind == InvoiceKind.Progress
                        ? " · " + Strings.Billing_Cumulative : ""),
                Money(invoice.NetTotal),
                status, kind));
        }
        // HasInvoices is computed from the collection, so it must be raised by hand after the
        // refill.
        OnPropertyChanged(nameof(HasInvoices));

        Positions.Clear();
        foreach (var position in state.Positions)
        {
            var row = new PartialPositionRow(position);
            // Every change to a row's Now recomputes the partial total; rows are rebuilt on each
            // load.
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PartialPositionRow.Now)) UpdatePartialTotal(); };
            Positions.Add(row);
        }
        UpdatePartialTotal();

        // Only finalized invoices count toward the final text, which shows their count, their
        // summed net and the open net.
        var finals = details.Where(i => i.Invoice.IsFinalized).ToList();
        FinalText = finals.Count switch
        {
            0 => Strings.Billing_FinalNoDeductions,
            _ => string.Format(Culture, Strings.Billing_FinalWithDeductions,
                finals.Count, Money(finals.Sum(i => i.Invoice.NetTotal)), Money(state.OpenNet)),
        };

        // An existing final invoice overrides the requested mode with Full. Mode is set after all
        // state is loaded so its dependent texts see the new data.
        Mode = state.HasFinal ? BillingMode.Full : mode;
        // Raised explicitly because _state changed even when Mode keeps its value and sends no
        // notification.
        OnPropertyChanged(nameof(ProgressPreview));
    }

    private void UpdatePartialTotal()
    {
        // Adds the Amount of every row, including rows whose quantity is empty.
        var sum = Positions.Sum(p => p.Amount);
        PartialTotal = string.Format(Culture, Strings.Billing_PartialTotal, Money(sum));
    }

    // --- Befehle ----------------------------------------------------------------

    [RelayCommand]
    private void TakeRemaining()
    {
        // Only billable rows are filled, with the remaining quantity at up to four decimals and
        // trailing zeros dropped; a remaining quantity of zero or less leaves the field empty.
        foreach (var row in Positions.Where(p => p.CanBill))
            row.Now = row.Position.Remaining > 0
                ? row.Position.Remaining.ToString("0.####", Culture) : "";
    }

    [RelayCommand]
    private void ClearQuantities()
    {
        // Clears every row, billable or not.
        foreach (var row in Positions) row.Now = "";
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        ClearMessages();

        switch (Mode)
        {
            case BillingMode.Progress:
                // Uses the same stripping as the preview. The value goes to the service as either
                // percent or amount, never both.
                if (!decimal.TryParse(ProgressValue.Replace("%", "").Replace("€", "").Trim(), NumberStyles.Number, Culture, out var value))
                {
                    ShowErrors([Strings.Progress_ValueMissing]);
                    return;
                }
                Document? progress = null;
                // The created document is read and the dialog closed only when RunAsync returns
                // true; otherwise the dialog stays open.
                if (await RunAsync(async () => progress = await documents.CreateProgressInvoiceAsync(
                        _order.Id,
                        percent: IsPercent ? value : null,
                        amount: IsPercent ? null : value,
                        cumulative: IsCumulative)))
                {
                    CreatedId = progress!.Id;
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
                break;

            case BillingMode.Partial:
                // Blank fields are allowed, but any text that fails to parse stops the whole run,
                // with a message naming that position's number.
                var bad = Positions.FirstOrDefault(p => p.Now.Trim().Length > 0 && p.NowValue is null);
                if (bad is not null)
                {
                    ShowErrors([string.Format(Culture, Strings.Billing_QuantityInvalid, bad.Number)]);
                    return;
                }
                // Keeps billable rows with a parsed, non-zero quantity, keyed by order line id;
                // ToDictionary throws if an id appears twice.
                var quantities = Positions
                    .Where(p => p.CanBill && p.NowValue is not null and not 0m)
                    .ToDictionary(p => p.Position.OrderLine.Id, p => p.NowValue!.Value);

                Document? partial = null;
                if (await RunAsync(async () => partial = await documents.CreatePartialInvoiceAsync(_order.Id, quantities)))
                {
                    CreatedId = partial!.Id;
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
                break;

            // Full and Final make no service call here. They set Confirmed and close, and
            // CreatedId stays null.
            default:
                Confirmed = true;
                CloseRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    /// <summary>
    /// Stays false after a cancel and after a progress or partial run.
    /// </summary>
    public bool Confirmed { get; private set; }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Group separators and two decimals follow Culture, e.g. 1234.5 becomes "1.234,50 €" under
    /// de-DE.
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0.00 €", Culture);
}
