/*
 * Builds the view models for editing number ranges and for showing open items.
 * NumberRangesViewModel loads one editable NumberRangeRow per entry in Labels from
 * NumberRangeService. The user edits each row's format, next value and yearly reset. SaveAsync
 * writes every row back and reloads from the service when saving succeeds. Each row computes its
 * own live preview from its format and next value. OpenItemViewRow combines an open invoice with
 * the dunning settings and turns dates, amounts, overdue status and the last reminder into display
 * text and report rows.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Numbering;
using App.Core.Payments;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// Eine Belegart-Zeile im Nummernkreis-Editor (bearbeitbare Kopie).
/// </summary>
public sealed partial class NumberRangeRow : ObservableObject
{
    /// <summary>
    /// Type and Label are set once when the row is created; only Format, NextValue and ResetYearly
    /// are meant to be edited.
    /// </summary>
    public required NumberRangeType Type { get; init; }
    public required string Label { get; init; }

    /// <summary>
    /// Changing Format also raises a change for Preview, so the preview text refreshes while the
    /// user types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Preview))]
    private string format = "";

    /// <summary>
    /// NextValue feeds the preview too; values below 1 are previewed as 1 because of the Math.Max
    /// in Preview.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Preview))]
    private long nextValue;

    /// <summary>
    /// ResetYearly does not affect the preview, so it only notifies itself.
    /// </summary>
    [ObservableProperty]
    private bool resetYearly;

    /// <summary>
    /// Vorschau mit dem Startwert – ein Format mit Syntaxfehler wird hier
    /// als Meldung statt als Nummer angezeigt.
    /// </summary>
    public string Preview =>
        NumberFormat.Validate(Format) is { } message
            ? message
            : string.Format(Strings.NumberRange_Preview, NumberFormat.Format(
                Format, Math.Max(1, NextValue), DateOnly.FromDateTime(DateTime.Today)));
}

/// <summary>
/// Nummernkreise: je Belegart Format (Platzhalter) und Startwert.
/// </summary>
public sealed partial class NumberRangesViewModel : EditorViewModel
{
    private readonly NumberRangeService service;

    public NumberRangesViewModel(NumberRangeService service)
    {
        this.service = service;
        // The collection is created once and only cleared and refilled by LoadAsync, so UI
        // bindings to this instance stay valid across reloads.
        Ranges = new ObservableCollection<NumberRangeRow>();
    }

    public ObservableCollection<NumberRangeRow> Ranges { get; }

    public async Task LoadAsync()
    {
        // Clearing first keeps repeated loads, such as the reload after saving, from duplicating
        // rows.
        Ranges.Clear();
        // Rows appear in Labels order, and each type is fetched with its own awaited GetAsync
        // call, one after another.
        foreach (var (type, label) in Labels)
        {
            // The stored values are copied into a fresh row, so edits stay local until SaveAsync
            // writes them.
            var range = await service.GetAsync(type);
            Ranges.Add(new NumberRangeRow
            {
                Type = type,
                Label = label,
                Format = range.Format,
                NextValue = range.NextValue,
                ResetYearly = range.ResetYearly
            });
        }

        // abhaengige Anzeige (Rechnungsnummern-Einstellung) neu lesen
        OnPropertyChanged(nameof(Invoice));
    }

    /// <summary>
    /// Der Rechnungs-Nummernkreis.
    /// </summary>
    public NumberRangeRow? Invoice => Ranges.FirstOrDefault(r => r.Type == NumberRangeType.Invoice);

    /// <summary>
    /// Platzhalter und häufige Vorlagen für das Format — im Editor anklickbar,
    /// damit niemand die {YYYY}-Syntax auswendig kennen muss.
    /// </summary>
    public static IReadOnlyList<string> FormatSuggestions { get; } =
        new[]
        {
            "RE-{YYYY}-{#####}",
            "{YYYY}-{#####}",
            "RE{YY}{MM}-{###}",
            "{#####}",
            "AN-{YYYY}-{#####}",
            "AB-{YYYY}-{#####}",
            "MA-{YYYY}-{#####}"
        };

    /// <summary>
    /// RelayCommand generates a SaveCommand for binding; the bool result lets direct callers react
    /// to success.
    /// </summary>
    [RelayCommand]
    public async Task<bool> SaveAsync()
    {
        // das Format lebt im TextBox-Binding mit UpdateSourceTrigger=LostFocus;
        // wuerde gleich hinter dem Tippen gespeichert, blieben die letzten
        // Zeichen einer neuen Vorlage in der TextBox stehen
        BindingFlush.AllWindows();

        // The whole update loop runs inside RunAsync with the saved message, and its bool result
        // decides whether to reload.
        var ok = await RunAsync(async () =>
        {
            // Every row is written with its own UpdateAsync call, in Ranges order, including rows
            // the user did not change.
            foreach (var row in Ranges)
            {
                await service.UpdateAsync(row.Type, row.Format, row.NextValue, row.ResetYearly);
            }
        }, Strings.Common_Saved);

        if (ok)
        {
            // Reloading replaces the edited rows with the stored values, so Preview and Invoice
            // reflect what the service returns after saving.
            await LoadAsync();
        }

        return ok;
    }

    /// <summary>
    /// This table decides which document types the editor shows and in what order; a type missing
    /// here cannot be edited.
    /// </summary>
    private static readonly (NumberRangeType Type, string Label)[] Labels =
    [
        (NumberRangeType.Invoice, Strings.NumberRange_Invoice),
        (NumberRangeType.Offer, Strings.NumberRange_Offer),
        (NumberRangeType.OrderConfirmation, Strings.NumberRange_OrderConfirmation),
        (NumberRangeType.Reminder, Strings.NumberRange_Reminder),
        (NumberRangeType.Customer, Strings.NumberRange_Customer)
    ];
}

/// <summary>Eine Ansichtszeile der offenen Posten (Beleg plus Mahnstand).</summary>
public sealed record OpenItemViewRow(OpenItemRow Row, DunningSettings Dunning)
{
    /// <summary>
    /// CurrentCulture is captured once, when the type is first used; later culture changes are not
    /// picked up.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;

    /// <summary>
    /// Today is read again on every access, so overdue status changes at midnight on the next
    /// refresh.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// An invoice without a number shows an empty string.
    /// </summary>
    public string Number => Row.Invoice.Number ?? "";
    public string DateText => Row.Invoice.Date.ToString("dd.MM.yyyy", Culture);
    public string DueText => Row.State.DueDate.ToString("dd.MM.yyyy", Culture);
    /// <summary>
    /// Under a German culture, 1234.5 becomes "1.234,50 €".
    /// </summary>
    public string GrossText => Row.State.Gross.ToString("#,##0.00 €", Culture);
    public string OpenText => Row.State.Open.ToString("#,##0.00 €", Culture);

    public bool IsOverdue => Row.State.IsOverdue(Today);

    /// <summary>Status in Worten: nicht fällig · z. T. bezahlt · N Tage überfällig.</summary>
    public string StatusText => IsOverdue
        ? string.Format(Culture, Strings.OpenItems_DaysOverdue, Row.State.DaysOverdue(Today))
        : Row.State.IsPartiallyPaid
            ? Strings.DocStatus_PartiallyPaid
            : Strings.OpenItems_NotDue;

    /// <summary>
    /// ReminderText is empty when no reminder was sent; ToReport turns that empty text into null.
    /// </summary>
    public string ReminderText => FormatReminder(Row, Dunning);

    /// <summary>Die Ansichtszeile als Berichtszeile.</summary>
    public OpenItemReportRow ToReport() => new(
        Number,
        Row.CustomerName,
        Row.Invoice.Date,
        Row.State.DueDate,
        Row.State.Gross,
        Row.State.Settled,
        Row.State.Open,
        Row.State.DaysOverdue(Today),
        ReminderText.Length > 0 ? ReminderText : null);

    /// <summary>
    /// The text joins number, customer, open amount and status with spaces.
    /// </summary>
    public override string ToString() => $"{Number} {Row.CustomerName} {OpenText} {StatusText}";

    /// <summary>
    /// Finds the configured name of the last dunning level, or falls back to the level number, and
    /// adds the reminder date.
    /// </summary>
    private static string FormatReminder(OpenItemRow row, DunningSettings dunning)
    {
        // An item that was never reminded has no level, so it gets no text.
        if (row.LastReminderLevel is not { } level)
        {
            return "";
        }

        // Example: level 3 with no matching entry in Levels gives the name "3".
        var name = dunning.Levels.FirstOrDefault(l => l.Level == level)?.Name ?? level.ToString(Culture);
        // If LastReminderDate is null, the parentheses stay empty, as in "3 ()".
        return $"{name} ({row.LastReminderDate?.ToString("dd.MM.yyyy", Culture)})";
    }
}
