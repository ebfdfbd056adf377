using App.Core.Calculation;
using App.Core.Domain;
using App.Core.Payments;
using App.Data.Services;
using App.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// Logic for the payment dialog.
///
/// By default, the full amount due is loaded - with a single tap on "Save", a
/// complete payment can be recorded. The user can, alternatively:
///  - type a different amount (partial payment, more payments stay possible),
///  - take the rest of the open amount as a cash discount,
///  - withhold construction tax (15% of the amount still open).
/// </summary>
public sealed partial class PaymentViewModel : EditorViewModel
{
    /// <summary>
    /// Read once per type, so a later culture change does not reach this dialog.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;

    private readonly PaymentService _payments;
    private readonly UndoService _undo;
    private readonly DialogService _dialogs;
    private Document _invoice;
    private PaymentState? _state;

    public System.Collections.Generic.IReadOnlyList<Option<PaymentMethod>> MethodOptions => Options.PaymentMethods;

    [ObservableProperty] public partial string Title { get; private set; }
    [ObservableProperty] public partial string OpenText { get; private set; }

    /// <summary>The invoice's payment state: open, partly paid, paid or overpaid.</summary>
    [ObservableProperty] public partial string StateText { get; private set; }

    /// <summary>The payments booked against the invoice so far; one waiting for its deletion is left out.</summary>
    public BulkObservableCollection<PaymentRow> Payments { get; } = new();

    [ObservableProperty] public partial System.DateOnly Date { get; set; }

    /// <summary>
    /// Each input that reduces the open amount refreshes the remainder.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RemainderText))]
    public partial decimal Amount { get; set; }

    [ObservableProperty] public partial PaymentMethod Method { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RemainderText))]
    public partial decimal CashDiscount { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RemainderText))]
    public partial decimal RetainedConstructionTax { get; set; }

    [ObservableProperty] public partial string Note { get; set; }

    /// <summary>
    /// What remains open on the invoice after this payment.
    /// </summary>
    public string RemainderText
    {
        get
        {
            if (_state == null)
            {
                return "";
            }

            // Negative means overpaid and is shown as a positive amount. Example: open 1,000.00,
            // amount 850.00, tax 150.00 leaves 0, so the invoice counts as paid.
            var leftover = _state.Open - Amount - CashDiscount - RetainedConstructionTax;
            return leftover > 0
                ? string.Format(Culture, App.Desktop.Resources.Strings.Payment_AfterOpen, Money(leftover))
                : leftover == 0
                    ? App.Desktop.Resources.Strings.Payment_AfterPaid
                    : string.Format(Culture, App.Desktop.Resources.Strings.Payment_AfterOverpaid, Money(-leftover));
        }
    }

    public string? ResultMessage { get; private set; }

    public event System.EventHandler? CloseRequested;

    public PaymentViewModel(PaymentService payments, UndoService undo, DialogService dialogs)
    {
        _payments = payments;
        _undo = undo;
        _dialogs = dialogs;
        _invoice = new Document();
        Title = "";
        OpenText = "";
        StateText = "";
        Date = System.DateOnly.FromDateTime(System.DateTime.Today);
    }

    public async System.Threading.Tasks.Task LoadAsync(Document invoice)
    {
        _invoice = invoice;
        var state = await _payments.GetStateAsync(invoice.Id);
        _state = state;

        Title = System.String.Format(Culture, App.Desktop.Resources.Strings.Payment_DialogTitle, invoice.Number);
        OpenText = System.String.Format(Culture, App.Desktop.Resources.Strings.Payment_OpenAmount,
            Money(_state.Open), Money(_state.Gross));
        StateText = _state.IsOverpaid ? App.Desktop.Resources.Strings.Payment_SummaryOverpaid
            : _state.IsPaid ? App.Desktop.Resources.Strings.Payment_SummaryPaid
            : _state.IsPartiallyPaid ? App.Desktop.Resources.Strings.Payment_SummaryPartial
            : App.Desktop.Resources.Strings.Payment_SummaryOpen;
        Payments.ReplaceAll((await _payments.ListAsync(invoice.Id))
            .Where(p => !_undo.IsPending(p.Id)).Select(p => new PaymentRow(p)));

        // Default: total collection - a single tap settles the invoice.
        Amount = System.Math.Max(0m, _state.Open);

        OnPropertyChanged("ShowCashDiscount");
        // RemainderText also depends on _state, which raises no change of its own.
        OnPropertyChanged(nameof(RemainderText));
    }

    [RelayCommand]
    private void RestAsCashDiscount()
    {
        if (_state != null)
        {
            // Takes whatever the payment and tax leave open. It is floored at zero so an
            // overpayment never yields a negative discount.
            CashDiscount = System.Math.Max(0m, _state.Open - Amount - RetainedConstructionTax);
        }
    }

    [RelayCommand]
    private void WithholdConstructionTax()
    {
        if (_state == null)
        {
            return;
        }

        // The tax is taken from what is still open, not from the gross, and rounded: open 5,950.00
        // withholds 892.50. The amount then shrinks by it, never below zero.
        RetainedConstructionTax = DocumentCalculator.Round(_state.Open * 15m / 100m); // 15% of the open amount
        Amount = System.Math.Max(0m, _state.Open - RetainedConstructionTax - CashDiscount);
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task SaveAsync()
    {
        var payment = new Payment
        {
            DocumentId = _invoice.Id,
            Date = Date,
            Amount = Amount,
            Method = Method,
            CashDiscount = CashDiscount,
            RetainedConstructionTax = RetainedConstructionTax,
            Note = Note,
        };

        PaymentState? state = null;
        var done = await RunAsync(async () => { state = await _payments.AddAsync(payment); });
        if (done)
        {
            // state is set inside the callback, so this relies on done being true only after
            // AddAsync returned. On overpayment Open is negative, hence the negation.
            ResultMessage = state!.IsOverpaid
                ? System.String.Format(Culture, App.Desktop.Resources.Strings.Payment_SavedOverpaid, Money(-state.Open))
                : state.IsPaid
                    ? App.Desktop.Resources.Strings.Payment_SavedPaid
                    : System.String.Format(Culture, App.Desktop.Resources.Strings.Payment_SavedOpen,
                        Money(state.Open));

            // The dialog closes only after a successful save; otherwise the inputs stay for
            // another try.
            CloseRequested?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>
    /// Deletes a payment after asking, through the undo service like the other deletions; the
    /// dialog closes so the undo bar can be reached.
    /// </summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task DeleteAsync(PaymentRow? row)
    {
        if (row is null || !await _dialogs.ConfirmAsync(App.Desktop.Resources.Strings.Payment_DeleteTitle,
                App.Desktop.Resources.Strings.Payment_DeleteQuestion, App.Desktop.Resources.Strings.Common_Delete))
        {
            return;
        }

        var id = row.Payment.Id;
        await _undo.DeleteAsync(id, App.Desktop.Resources.Strings.Undo_PaymentDeleted, () => _payments.DeleteAsync(id));
        ResultMessage = App.Desktop.Resources.Strings.Payment_Deleted;
        CloseRequested?.Invoke(this, System.EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, System.EventArgs.Empty);

    /// <summary>
    /// Separators follow Culture, but the currency symbol is fixed.
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0.00 €", Culture);
}
