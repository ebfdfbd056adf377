/*
 * Collects take-off rows in a modal grid, shows each row's result and the running total, and
 * returns the total quantity with an optional text. Rows hold the typed strings, and ToRow turns
 * them into App.Core rows, or null while a number does not parse. Adding or removing a row raises
 * CollectionChanged, editing a row raises its PropertyChanged, and both lead to Update. Ask reads
 * the rows only after OnApply has accepted them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using App.Core.Calculation;
using App.Desktop.Resources;
using App.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>The quantity of a line from a take-off (Aufmaß); the rows can go into its long text.</summary>
public sealed record AufmassResult(decimal Quantity, string? Text);

/// <summary>
/// The Aufmaß as a modal window: rows of count × length × width × height, deductions subtract.
/// The total is what App.Core's <see cref="Aufmass"/> computes.
/// </summary>
public partial class AufmassWindow : FluentWindow
{
    private readonly ObservableCollection<Row> _rows = [];
    private readonly string _unit;

    private AufmassWindow(string unit)
    {
        InitializeComponent();
        _unit = unit;
        RowsGrid.ItemsSource = _rows;
        _rows.CollectionChanged += (_, _) => Update();
        Update();
    }

    /// <summary>null on cancel.</summary>
    public static AufmassResult? Ask(string unit)
    {
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;
        var window = new AufmassWindow(unit) { Owner = owner };
        if (window.ShowDialog() != true) return null;
        // The null-forgiving ToRow relies on OnApply, the only code here that sets a true dialog
        // result, and it rejects an empty list or any row that does not parse.
        var rows = window._rows.Select(r => r.ToRow()!).ToList();
        // The rows go into the text only when the checkbox is ticked; otherwise Text is null.
        return new AufmassResult(Aufmass.Total(rows), window.WriteTextBox.IsChecked == true ? Aufmass.Text(rows, unit) : null);
    }

    private void Add(bool deduct)
    {
        var row = new Row(deduct);
        // Edits inside a row do not change the collection, so each row needs its own subscription
        // to keep the total current.
        row.PropertyChanged += (_, _) => Update();
        _rows.Add(row);
        RowsGrid.SelectedItem = row;
    }

    private void OnAddRow(object sender, RoutedEventArgs e) => Add(false);

    private void OnAddDeduction(object sender, RoutedEventArgs e) => Add(true);

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (RowsGrid.SelectedItem is Row row) _rows.Remove(row);
    }

    /// <summary>Shows the total while it can be computed, else which input is wrong.</summary>
    private void Update()
    {
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var rows = _rows.Select(r => r.ToRow()).ToList();
        // A single row that does not parse blanks the total and shows the invalid hint.
        Error.Text = rows.Any(r => r is null) ? Strings.Aufmass_Invalid : "";
        // Example in a German culture: a total of 1234.5678 with unit m² shows as "1.234,568 m²",
        // since the format keeps two to three decimals.
        ResultText.Text = rows.Any(r => r is null) ? ""
            : $"{Strings.Aufmass_Result}: {Aufmass.Total(rows!).ToString("#,##0.00#", CultureInfo.CurrentCulture)} {_unit}";
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // Pending cell edits reach the rows first.
        BindingFlush.AllWindows();
        // CommitEdit ends the grid's open cell edit. Without these flushes, a value still being
        // typed would not reach its row and would be missed by the check below.
        RowsGrid.CommitEdit();
        if (_rows.Count == 0 || _rows.Any(r => r.ToRow() is null))
        {
            // An empty list and an unparsable row get different messages; either way the window
            // stays open.
            Error.Text = _rows.Count == 0 ? Strings.Aufmass_Empty : Strings.Aufmass_Invalid;
            return;
        }
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>One row as typed; blank dimensions are left out, the count defaults to one.</summary>
    private sealed partial class Row(bool deduct) : ObservableObject
    {
        /// <summary>
        /// Each field also re-raises ResultText, so the row's own result cell updates, and the
        /// raised PropertyChanged reaches the window's Update.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultText))] public partial string Label { get; set; } = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultText))] public partial string Count { get; set; } = "1";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultText))] public partial string Length { get; set; } = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultText))] public partial string Width { get; set; } = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultText))] public partial string Height { get; set; } = "";

        public string Placeholder => deduct ? Strings.Aufmass_DeductPlaceholder : Strings.Aufmass_LabelPlaceholder;

        /// <summary>
        /// Shows "–" while the row does not parse.
        /// </summary>
        public string ResultText => ToRow()?.Result.ToString("#,##0.00#", CultureInfo.CurrentCulture) ?? "–";

        /// <summary>null while a number does not parse.</summary>
        public AufmassRow? ToRow()
        {
            if (!TryNumber(Count, out var count) || !TryNumber(Length, out var length)
                || !TryNumber(Width, out var width) || !TryNumber(Height, out var height))
                return null;
            // A blank count means one. In a German culture, Count "" with Length "2,5" and Width
            // "4" gives count 1, length 2.5, width 4 and height null.
            return new AufmassRow(Label, count ?? 1m, length, width, height, deduct);
        }

        private static bool TryNumber(string text, out decimal? value)
        {
            value = null;
            // Blank text counts as valid with no value; only text that is not a number in the
            // current culture fails.
            if (string.IsNullOrWhiteSpace(text)) return true;
            if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed)) return false;
            value = parsed;
            return true;
        }
    }
}
