using System.Windows;
using App.Core.Domain;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// Entry of an incoming payment – Zahlung erfassen.
/// </summary>
public partial class PaymentWindow : FluentWindow
{
    private PaymentWindow(PaymentViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // The view model decides when the entry is finished, and the window closes when it asks.
        viewModel.CloseRequested += (_, _) => Close();
        Loaded += (_, _) =>
        {
            // Amount is preselected so typing replaces the suggested value at once.
            AmountBox.Focus();
            AmountBox.SelectAll();
        };
    }

    /// <summary>
    /// Records a payment against an invoice and returns the view model's result message.
    /// </summary>
    public static async Task<string?> AskAsync(IServiceProvider services, Document invoice)
    {
        var viewModel = services.GetRequiredService<PaymentViewModel>();
        // Loaded before the window is built, so the bindings find the invoice data on first
        // display.
        await viewModel.LoadAsync(invoice);

        var owner = System.Windows.Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current.MainWindow;
        new PaymentWindow(viewModel) { Owner = owner }.ShowDialog();

        // Whatever message the view model left is returned, including null.
        return viewModel.ResultMessage;
    }
}
