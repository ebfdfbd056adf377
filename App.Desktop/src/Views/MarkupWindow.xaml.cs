using System.Globalization;
using System.Windows;

using App.Core.Calculation;
using App.Desktop.Resources;
using App.Desktop.Services;
using App.Desktop.ViewModels;

using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// The markup table as a modal window: one percentage per cost kind, blank meaning
/// "none". The result is a copy the page applies - the table is edited as a whole or
/// not at all.
/// </summary>
public partial class MarkupWindow : FluentWindow
{
    private readonly List<Row> _rows;

    private MarkupWindow(IReadOnlyDictionary<CostKind, decimal?> current)
    {
        InitializeComponent();

        // One row per enum value, so every cost kind appears even if it is missing from the
        // current table; the input fields always start blank.
        _rows = Enum.GetValues<CostKind>().Select(k => new Row(k, current.GetValueOrDefault(k))).ToList();
        Items.ItemsSource = _rows;
    }

    /// <summary>null on cancel.</summary>
    public static IReadOnlyDictionary<CostKind, decimal>? Ask(IReadOnlyDictionary<CostKind, decimal?> current)
    {
        // Owned by the active window, so the dialog opens over whatever is in front.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;

        var window = new MarkupWindow(current) { Owner = owner };
        return window.ShowDialog() == true ? window.Result() : null;
    }

    /// <summary>
    /// Runs only after OnOk has validated every non-blank value with the same parsing, so Parse
    /// does not throw here; blank rows are left out rather than stored as zero.
    /// </summary>
    private Dictionary<CostKind, decimal> Result() => _rows
        .Where(r => !string.IsNullOrWhiteSpace(r.Value))
        .ToDictionary(r => r.Kind, r => decimal.Parse(r.Value.Replace("%", "").Trim(),
            NumberStyles.Number, CultureInfo.CurrentCulture));

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Push pending edits from the text boxes into the rows first
        BindingFlush.AllWindows();

        // Allowed is minus one hundred percent up to a ten thousand percent surcharge
        foreach (var row in _rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)))
        {
            if (!decimal.TryParse(row.Value.Replace("%", "").Trim(), NumberStyles.Number,
                CultureInfo.CurrentCulture, out var value) || value is < -100 or > 10_000)
            {
                Error.Text = string.Format(CultureInfo.CurrentCulture, Strings.Costing_MarkupInvalid, row.Label);
                return;
            }
        }

        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private sealed class Row
    {
        public Row(CostKind kind, decimal? current)
        {
            Kind = kind;
            Label = Options.Label(Options.CostKinds, kind);
            // Shows the current markup with at most one decimal, so 12.50 appears as 12.5; a null
            // current value shows the no-costs text instead.
            Current = current is { } value
                ? string.Format(CultureInfo.CurrentCulture, Strings.Costing_CurrentMarkup, value.ToString("0.#", CultureInfo.CurrentCulture))
                : Strings.Costing_NoCosts;
            Value = "";
        }

        public CostKind Kind { get; }
        public string Label { get; }
        public string Current { get; }

        /// Bound two-way to the text box; blank means no markup.
        public string Value { get; set; }
    }
}
