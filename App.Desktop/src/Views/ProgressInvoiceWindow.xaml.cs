using System.Globalization;
using System.Windows;
using App.Core.Calculation;
using App.Core.Validation;
using App.Data.Services;
using App.Desktop.Resources;
using App.Core.Domain;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// Creates a Teilrechnung – invoices a share of a contract's value.
///
/// <para>
/// The amount is entered either as a percentage of the contract or as a fixed sum.
/// </para>
/// <para>
/// Shows what has already been billed, so it is clear how much of the contract is left.
/// </para>
/// </summary>
public partial class ProgressInvoiceWindow : FluentWindow
{
    /// <summary>
    /// Captured once when the type is first used. A later change of the current culture does not
    /// reach this window.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    private readonly DocumentService _documents;
    private readonly App.Core.Domain.Document _order;
    private readonly decimal _orderNet;

    private ProgressInvoiceWindow(DocumentService documents, App.Core.Domain.Document order, decimal billedNet)
    {
        InitializeComponent();

        _documents = documents;
        _order = order;
        // Computed once; preview and percentages all refer to this net value.
        _orderNet = DocumentCalculator.Calculate(order).Net;

        OrderText.Text = string.Format(Culture, Strings.Progress_OrderValue, order.Number, Money(_orderNet));
        // Percentage billed so far: 2,500 of 10,000 net shows "25". A zero contract value shows 0
        // instead of dividing by zero.
        BilledText.Text = billedNet == 0
            ? Strings.Progress_NothingBilled
            : string.Format(Culture, Strings.Progress_Billed, Money(billedNet), (_orderNet == 0 ? 0 : billedNet / _orderNet * 100).ToString("0.#", Culture));

        PercentOption.Checked += (_, _) => UpdatePreview();
        AmountOption.Checked += (_, _) => UpdatePreview();
        Loaded += (_, _) => ValueBox.Focus();
    }

    /// <summary>The created partial invoice, or <c>null</c> when nothing was booked.</summary>
    public Guid? CreatedId { get; private set; }

    /// <summary>Opens the dialogue for a contract and says which partial invoice it produced.</summary>
    public static async Task<Guid?> AskAsync(IServiceProvider services, App.Core.Domain.Document order)
    {
        var documents = services.GetRequiredService<DocumentService>();
        var invoices = await documents.GetProjectInvoicesAsync(order.Id);
        var owner = System.Windows.Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current.MainWindow;
        // Already billed is the sum of net totals of all invoices of the project.
        var window = new ProgressInvoiceWindow(documents, order, invoices.Sum(p => p.Invoice.NetTotal)) { Owner = owner };
        window.ShowDialog();

        return window.CreatedId;
    }

    /// <summary>The entered value, or <c>null</c> while it is empty or not a number.</summary>
    private decimal? Value
        => decimal.TryParse(ValueBox.Text.Replace("%", "").Replace("€", "").Trim(), NumberStyles.Number, Culture, out var value)
            ? value
            : null;

    private void OnValueChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdatePreview();

    /// <summary>What the entered value amounts to against the contract, so it can be checked before booking.</summary>
    private void UpdatePreview()
    {
        // The percent option is checked in XAML, so Checked fires during InitializeComponent
        // before PreviewText exists.
        if (PreviewText is null)
        {
            return;
        }

        // In percent mode the share of the contract is rounded: 30 of 10,000.00 gives 3,000.00. In
        // amount mode the value is taken as it is.
        var amount = Value is { } value
            ? (PercentOption.IsChecked == true ? DocumentCalculator.Round(_orderNet * value / 100) : value)
            : (decimal?)null;
        PreviewText.Text = amount is { } net
            ? string.Format(Culture, Strings.Progress_Preview, Money(net))
            : "";
    }

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        ErrorBar.IsOpen = false;
        // A non-number is refused here, before anything reaches the service.
        if (Value is not { } value)
        {
            ShowError(Strings.Progress_ValueMissing);
            return;
        }

        try
        {
            // Exactly one of percent and amount is passed, depending on the selected option.
            var percent = PercentOption.IsChecked == true ? value : (decimal?)null;
            var amount = PercentOption.IsChecked == true ? (decimal?)null : value;
            var invoice = await _documents.CreateProgressInvoiceAsync(_order.Id, percent, amount);
            // Set before Close so AskAsync can return it once ShowDialog ends.
            CreatedId = invoice.Id;
            Close();
        }
        catch (DomainValidationException ex)
        {
            // Each validation error goes on its own line. The window stays open so the value can
            // be corrected.
            ShowError(string.Join("\n", ex.Errors.Select(x => x.Message)));
        }
        catch (Exception ex)
        {
            // Other failures are logged with details. The user sees only the generic message and
            // can try again.
            Log.Error(ex, "Creating progress invoice failed");
            ShowError(Strings.Error_SaveFailed);
        }
    }

    private void ShowError(string message)
    {
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private static string Money(decimal value) => value.ToString("#,##0.00 €", Culture);
}
