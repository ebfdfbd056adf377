/*
 * Shows a quote's optional lines as tickable rows and returns the ids of the rows the user ticked.
 * Ask uses the active window, or else the main window, as owner and shows the dialogue modally. It
 * reads each Choice's Selected flag only after OK has set the dialogue result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using App.Core.Domain;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// Asks which optional lines of a quote join the invoice.
/// </summary>
public partial class OptionalLinesWindow : FluentWindow
{
    private readonly List<Choice> _choices;

    private OptionalLinesWindow(IEnumerable<DocumentLine> lines)
    {
        InitializeComponent();

        _choices = lines.Select(l => new Choice(l)).ToList();
        Items.ItemsSource = _choices;
    }

    public static IReadOnlyCollection<Guid>? Ask(IEnumerable<DocumentLine> optionalLines)
    {
        var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current.MainWindow;
        var window = new OptionalLinesWindow(optionalLines) { Owner = owner };
        // Any close other than OK leaves the result false or null, so Ask returns null; OK with
        // nothing ticked gives an empty list.
        if (window.ShowDialog() != true)
        {
            return null;
        }

        return window._choices.Where(c => c.Selected).Select(c => c.Id).ToList();
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private sealed class Choice
    {
        public Choice(DocumentLine line)
        {
            Id = line.Id;
            Label = $"{line.Position}. {line.ShortText} – {App.Core.Calculation.DocumentCalculator.LineNet(line).ToString("#,##0.00 €", System.Globalization.CultureInfo.CurrentCulture)}";
        }

        public Guid Id { get; }
        public string Label { get; }
        public bool Selected { get; set; }
    }
}
