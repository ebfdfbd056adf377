using System.Globalization;
using App.Core.Billing;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Desktop.Services;
using App.Desktop.Views;
using App.Desktop.Views.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Appearance;

namespace App.Desktop.ViewModels;

// ── Partial rows ────────────────────────────────────────────────────

/// <summary>One order position with the amount to invoice now.</summary>
public sealed partial class PartialPositionRow : ObservableObject
{
    /// <summary>
    /// Captured once at type load, so a later change of the thread culture does not reach rows for
    /// parsing or display.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;

    public PartialPositionRow(BilledPosition position)
    {
        Position = position;
        // Starts empty so NowValue is null and Amount is 0 until the user types a quantity.
        Now = "";
    }

    public BilledPosition Position { get; }

    public string Number => Position.OrderLine.Position.ToString(Culture);

    public string Text => Position.OrderLine.ShortText;

    public string Unit => Position.OrderLine.UnitName;

    public string Ordered => Position.Ordered.ToString("#,##0.####", Culture);

    /// <summary>
    /// A dash instead of 0 keeps unbilled positions visually distinct from billed ones.
    /// </summary>
    public string Billed => Position.Billed == 0 ? "–" : Position.Billed.ToString("#,##0.####", Culture);

    public string Remaining => Position.Remaining.ToString("#,##0.####", Culture);

    public bool IsComplete => Position.IsComplete;

    /// <summary>
    /// Only LineKind.Normal lines take a quantity; other line kinds are shown but not billed.
    /// </summary>
    public bool CanBill => Position.OrderLine.Kind == LineKind.Normal;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Amount), nameof(AmountText), nameof(IsMore))]
    public partial string Now { get; set; }

    /// <summary>
    /// Empty, whitespace or unparsable input gives null rather than 0, so IsMore stays false; e.g.
    /// "1.234,5" in a German culture parses to 1234.5.
    /// </summary>
    public decimal? NowValue => decimal.TryParse(Now.Trim(), System.Globalization.NumberStyles.Number, Culture, out var value) ? value : null;

    /// <summary>Line amount as it would be calculated on the invoice.</summary>
    public decimal Amount =>
        NowValue is { } value ? DocumentCalculator.Round(value * Position.OrderLine.UnitPrice * (1m - Position.OrderLine.DiscountPercent / 100m)) : 0m;

    /// <summary>
    /// A zero amount shows as empty, so a typed 0 looks the same as no input.
    /// </summary>
    public string AmountText => Amount == 0 ? "" : Amount.ToString("#,##0.00 €", Culture);

    /// <summary>More than still open – billing more than the remaining quantity.</summary>
    public bool IsMore => NowValue is { } value && value > Position.Remaining;

    public override string ToString() => $"{Number}. {Text}";
}
