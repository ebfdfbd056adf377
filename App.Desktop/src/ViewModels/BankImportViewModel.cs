/*
 * Reads a bank statement file, keeps only the incoming payments, and wraps each one in a row view
 * model. Each row offers a suggested match, a combined split match, any single open invoice, or
 * ignoring the payment. Rows call back into the import view model whenever their choice or take
 * flag changes, and that callback recomputes the summary and whether booking is possible. Booking
 * collects the decisions of the taken, still-open rows, hands them to the service in one call,
 * stores the result and raises CloseRequested. Cancel raises the same event but leaves Result
 * null.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Core.Domain;
using App.Core.Payments;
using App.Data.Services;
using App.Desktop.Services;
using App.Desktop.Views.Controls;
using App.Export.Bank;
using Strings = App.Desktop.Resources.Strings;

namespace App.Desktop.ViewModels;

/// <summary>Eine Zeile des Kontoauszugs mit dem Zuordnungsvorschlag und den wählbaren Belegen.</summary>
public sealed partial class BankRowViewModel : ObservableObject
{
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;
    /// <summary>
    /// Callback into the owning view model, invoked after every Choice or Take change so the
    /// summary is recomputed.
    /// </summary>
    private readonly System.Action _changed;

    public BankRowViewModel(BankImportRow row, IReadOnlyList<OpenInvoice> open, System.Action changed)
    {
        Row = row;
        var transaction = row.Transaction;
        // The list starts with the placeholder entry, which has no parts and no ignore flag, and
        // the ignore entry. A split suggestion is inserted in front of both, and one entry per
        // open invoice is appended after them.
        var choices = new List<InvoiceChoice>
        {
            new(Strings.Bank_ChooseInvoice, null),
            new(Strings.Bank_Ignore, null, Ignore: true)
        };
        var suggested = row.Match.Parts;
        // Only a suggestion with two or more invoices gets its own combined entry, labelled with
        // the invoice numbers joined by " + ".
        if (suggested.Count > 1)
        {
            choices.Insert(0, new(string.Format(Culture, Strings.Bank_Split,
                string.Join(" + ", suggested.Select(p => p.Invoice.Number))), suggested));
        }
        foreach (var invoice in open)
        {
            var discount = invoice.CashDiscountOn(transaction.BookingDate);
            // The cash discount counts only when the payment exactly equals the open amount minus
            // the discount valid on the booking date. For example, open 100.00 with discount 2.00
            // and a payment of 98.00 gives 2.00, while a payment of 99.00 gives 0. Each entry
            // books the whole transaction amount against that one invoice.
            var cash = discount > 0 && transaction.Amount == invoice.Open - discount ? discount : 0m;
            choices.Add(new(string.Format(Culture, Strings.Bank_InvoiceChoice, invoice.Number,
                invoice.CustomerName, invoice.Open.ToString("#,##0.00 €", Culture)),
                [new MatchPart(invoice, transaction.Amount, cash)]));
        }
        // The matching invoice entry receives the suggestion's own list, so the reference
        // comparisons in StatusText and StatusKind recognise it. If the suggested invoice is not
        // among the open ones, the index is -1, nothing is replaced, and FirstOrDefault below
        // leaves Choice null.
        if (suggested.Count == 1)
        {
            var index = choices.FindIndex(c => c.Parts is [var p] && p.Invoice.Id == suggested[0].Invoice.Id);
            if (index >= 0)
            {
                choices[index] = choices[index] with { Parts = suggested };
            }
        }
        Choices = choices;
        // With no suggestion the placeholder is selected, with one the entry holding the
        // suggestion's list, and with several the split entry at index 0.
        Choice = suggested.Count switch
        {
            0 => choices.First(c => c.Parts is null && !c.Ignore),
            1 => choices.FirstOrDefault(c => c.Parts == suggested),
            _ => choices[0]
        };
        // Take is set after Choice, so the initial value comes from the match confidence rather
        // than from OnChoiceChanged. _changed is assigned last, so the change handlers run during
        // construction with a null callback and notify nobody.
        Take = !row.AlreadyDone.HasValue
               && row.Match.Confidence is MatchConfidence.Sure or MatchConfidence.Likely;
        _changed = changed;
    }

    public BankImportRow Row { get; }

    /// <summary>Die wählbaren Belege bzw. der Sammelabgleich — auch abweichend vom Vorschlag.</summary>
    public IReadOnlyList<InvoiceChoice> Choices { get; }

    public string DateText => Row.Transaction.BookingDate.ToString("dd.MM.yyyy", Culture);

    public string Counterparty => Row.Transaction.Counterparty;

    public string Purpose => Row.Transaction.Purpose;

    public string AmountText => Row.Transaction.Amount.ToString("#,##0.00 €", Culture);

    /// <summary>Ob die Zahlung noch nicht verbucht oder ignoriert wurde.</summary>
    public bool IsOpen => !Row.AlreadyDone.HasValue;

    /// <summary>Der gewählte Beleg bzw. die Entscheidung „nicht verbuchen" — der Nutzer hat hier das letzte Wort.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusKind), nameof(DiscountText))]
    public partial InvoiceChoice? Choice { get; set; }

    /// <summary>Ob diese Zeile beim Buchen berücksichtigt wird.</summary>
    [ObservableProperty]
    public partial bool Take { get; set; }

    /// <summary>Das Skonto der gewählten Belege, falls vorhanden.</summary>
    public string? DiscountText
    {
        get
        {
            // Sums the discounts over all chosen parts. No choice, or the placeholder, yields 0
            // and therefore null text.
            var discount = Choice?.Parts?.Sum(p => p.CashDiscount) ?? 0m;
            return discount > 0 ? string.Format(Culture, Strings.Bank_WithDiscount,
                discount.ToString("#,##0.00 €", Culture)) : null;
        }
    }

    /// <summary>Sagt in Worten, was entschieden ist.</summary>
    public string StatusText
    {
        get
        {
            // Already processed rows report their stored status first. Any other AlreadyDone value
            // falls through to the choice checks.
            if (Row.AlreadyDone is { } done)
            {
                if (done == BankBookingStatus.Assigned)
                {
                    return Strings.Bank_AlreadyBooked;
                }
                if (done == BankBookingStatus.Ignored)
                {
                    return Strings.Bank_AlreadyIgnored;
                }
            }
            if (Choice?.Ignore == true)
            {
                return Strings.Bank_StatusIgnore;
            }
            if (Choice?.Parts is null)
            {
                return Strings.Bank_StatusNone;
            }
            // This compares references, not contents. The suggestion is recognised only when the
            // chosen entry holds the very list from Row.Match, which the constructor arranges for
            // single and split suggestions.
            return ReferenceEquals(Choice.Parts, Row.Match.Parts)
                ? Row.Match.Confidence switch
                {
                    MatchConfidence.Sure => Strings.Bank_StatusSure,
                    MatchConfidence.Likely => Strings.Bank_StatusLikely,
                    _ => Strings.Bank_StatusPossible
                }
                : Strings.Bank_StatusManual;
        }
    }

    /// <summary>
    /// Success only for an unchanged, sure suggestion, Warning when nothing is chosen, Info for any
    /// other choice, and Neutral for processed or ignored rows.
    /// </summary>
    public StatusKind StatusKind
    {
        get
        {
            if (Row.AlreadyDone is not null)
            {
                return StatusKind.Neutral;
            }
            if (Choice?.Ignore == true)
            {
                return StatusKind.Neutral;
            }
            return Choice?.Parts is null
                ? StatusKind.Warning
                : ReferenceEquals(Choice.Parts, Row.Match.Parts) && Row.Match.Confidence == MatchConfidence.Sure
                    ? StatusKind.Success
                    : StatusKind.Info;
        }
    }

    /// <summary>Die Entscheidung, die in <see cref="BankImportService.ConfirmAsync"/> eingeht.</summary>
    public BankDecision? Decision()
    {
        // Untaken rows, already processed rows and rows without a choice give null. The
        // placeholder has no parts, so it also gives null, and only ignore or a non-empty parts
        // list becomes a decision.
        if (!Take || !IsOpen || Choice is null)
        {
            return null;
        }
        return Choice.Ignore
            ? new BankDecision(Row.Transaction, Row.Fingerprint, [], Ignore: true)
            : Choice.Parts is { Count: > 0 } parts
                ? new BankDecision(Row.Transaction, Row.Fingerprint, parts, Ignore: false)
                : null;
    }

    partial void OnChoiceChanged(InvoiceChoice? value)
    {
        // Wer einen Beleg oder „nicht verbuchen" wählt, übernimmt die Zeile — sofern sie noch offen ist.
        if (value is { Ignore: true } or { Parts: not null })
        {
            // Choosing an invoice or ignore ticks the row only if it is still open. Choosing the
            // placeholder leaves Take unchanged.
            Take = IsOpen;
        }
        _changed?.Invoke();
    }

    partial void OnTakeChanged(bool value) => _changed?.Invoke();
}

/// <summary>Der Kontoauszugs-Import: ordnet eingehende Zahlungen offenen Belegen zu.</summary>
public sealed partial class BankImportViewModel : EditorViewModel
{
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;
    private readonly BankImportService _service;
    private readonly DialogService _dialogs;

    public BankImportViewModel(BankImportService service, DialogService dialogs)
    {
        _service = service;
        _dialogs = dialogs;
        Rows = new ObservableCollection<BankRowViewModel>();
        FileInfo = Summary = "";
    }

    public ObservableCollection<BankRowViewModel> Rows { get; }

    /// <summary>Der ausgewählte Auszug.</summary>
    [ObservableProperty]
    public partial string? FileName { get; private set; }

    /// <summary>Format und Anzahl der Zahlungen des Auszugs.</summary>
    [ObservableProperty]
    public partial string FileInfo { get; private set; }

    /// <summary>Was die Buchung tut: Anzahl, Betrag und ignorierte Zahlungen.</summary>
    [ObservableProperty]
    public partial string Summary { get; private set; }

    [ObservableProperty]
    public partial bool HasRows { get; private set; }

    [ObservableProperty]
    public partial bool CanBook { get; private set; }

    /// <summary>Das Ergebnis der Buchung, sobald der Dialog schließt.</summary>
    public BankImportResult? Result { get; private set; }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var path = _dialogs.OpenFile(DialogService.BankStatementFilter,
            Strings.Bank_ChooseFile);
        if (path is not null)
        {
            await LoadAsync(path);
        }
    }

    /// <summary>Liest einen Kontoauszug ein und bereitet die Zahlungseingänge zur Zuordnung auf.</summary>
    public async Task LoadAsync(string file)
    {
        // Parsing runs on a worker thread. On a parser or IO error the message is shown, and the
        // previous rows and file name stay as they were.
        ClearMessages();
        BankStatement statement;
        try
        {
            statement = await Task.Run(() => BankStatementReader.Read(file));
        }
        catch (BankStatementException ex)
        {
            ShowErrors([ex.Message]);
            return;
        }
        catch (IOException)
        {
            ShowErrors([Strings.Bank_FileLocked]);
            return;
        }
        FileName = Path.GetFileName(file);
        // All transactions are prepared. Outgoing ones are then left out of Rows but counted for
        // the file info.
        var rows = await _service.PrepareAsync(statement.Transactions);
        var open = await _service.OpenInvoicesAsync();
        Rows.Clear();
        // Rows that are already booked or ignored are still listed, but their IsOpen is false, so
        // they never produce a decision.
        foreach (var row in rows.Where(r => r.Transaction.IsIncoming))
        {
            Rows.Add(new BankRowViewModel(row, open, UpdateSummary));
        }
        var outgoing = rows.Count(r => !r.Transaction.IsIncoming);
        // Counts incoming rows that were processed in an earlier import.
        var done = rows.Count(r => r.Transaction.IsIncoming && r.AlreadyDone.HasValue);
        FileInfo = string.Format(Culture, Strings.Bank_FileInfo,
            statement.Format, Rows.Count, outgoing, done);
        HasRows = Rows.Count > 0;
        // Called explicitly because the row constructors never invoke the callback.
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // For booked decisions the summary counts invoices (parts) rather than payments, sums the
        // payment amounts, and counts the ignored payments separately. For example, one payment of
        // 300 split over two invoices plus one ignored payment gives 2, "300,00 €" and 1.
        var decisions = Rows.Select(r => r.Decision()).OfType<BankDecision>().ToList();
        var booked = decisions.Where(d => !d.Ignore).ToList();
        Summary = string.Format(Culture, Strings.Bank_Summary, booked.Sum(d => d.Parts.Count),
            booked.Sum(d => d.Transaction.Amount).ToString("#,##0.00 €", Culture), decisions.Count(d => d.Ignore));
        // Ignore-only decisions also enable booking.
        CanBook = decisions.Count > 0;
    }

    [RelayCommand]
    private async Task BookAsync()
    {
        // Decisions are recomputed at click time. Result is stored and the close is requested only
        // when RunAsync returns true.
        var decisions = Rows.Select(r => r.Decision()).OfType<BankDecision>().ToList();
        BankImportResult? result = null;
        if (decisions.Count > 0
            && await RunAsync(async () => result = await _service.ConfirmAsync(decisions)))
        {
            Result = result;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
