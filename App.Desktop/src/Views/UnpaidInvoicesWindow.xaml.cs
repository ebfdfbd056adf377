using System.Windows;
using App.Data.Services;
using App.Desktop.Resources;

namespace App.Desktop.Views;

/// <summary>
/// The invoices still open, with a decision to make about each before going on: deduct it, or
/// cancel it.
/// </summary>
public partial class UnpaidInvoicesWindow
{
    private readonly List<Choice> _choices;

    private UnpaidInvoicesWindow(IEnumerable<ProjectInvoice> unpaid)
    {
        InitializeComponent();
        _choices = unpaid.Select(u => new Choice(u)).ToList();
        Items.ItemsSource = _choices;
    }

    /// <summary>
    /// The invoices the user decided to cancel, or <c>null</c> if they backed out.
    /// </summary>
    public static IReadOnlyCollection<Guid>? Ask(IEnumerable<ProjectInvoice> unpaid)
    {
        var window = new UnpaidInvoicesWindow(unpaid)
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow,
        };
        // Closing the window or pressing cancel yields null, distinct from an empty list, so the
        // caller can tell backing out from deciding to deduct all.
        if (window.ShowDialog() != true)
        {
            return null;
        }

        // Only rows with Cancel set are returned; every other invoice is deducted, and an empty
        // list means nothing to cancel.
        return window._choices.Where(c => c.Cancel).Select(c => c.Id).ToList();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>One invoice on the list, with the decision that is about to be made about it.</summary>
    private sealed class Choice
    {
        public Choice(ProjectInvoice invoice)
        {
            Id = invoice.Invoice.Id;
            // The id is one no other invoice shares — which is what a radio group keys on, so the
            // options of one row do not interfere with those of another.
            Group = invoice.Invoice.Id.ToString("N");
            // Number, date as day.month.year and the open amount with a euro sign are formatted in
            // the current culture before going into the row text.
            Label = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Unpaid_Row,
                invoice.Invoice.Number,
                invoice.Invoice.Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture),
                invoice.State.Open.ToString("#,##0.00 €", System.Globalization.CultureInfo.CurrentCulture));
            // Every invoice starts as deduct, so confirming without a change cancels none.
            Deduct = true;
        }

        public Guid Id { get; }

        /// <summary>The radio group: one per invoice, so the options are deduct / cancel.</summary>
        public string Group { get; }

        public string Label { get; }

        /// <summary>Deduct the invoice. The default.</summary>
        public bool Deduct { get; set; }

        /// <summary>Cancel the invoice.</summary>
        public bool Cancel { get; set; }
    }
}
