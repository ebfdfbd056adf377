/*
 * Asks the user how to bill an order in a modal dialog. The view model is loaded with the order
 * and a starting mode, the dialog opens over the active window, and the answer is read from the
 * view model once the dialog has closed.
 */
using App.Core.Domain;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

public partial class BillingWindow : FluentWindow
{
    private BillingWindow(BillingViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }

    /// <summary>Asks for the billing mode of <paramref name="order"/>. The mode is null when the user did not confirm.</summary>
    public static async Task<(Guid? DocumentId, BillingMode? Mode)> AskAsync(IServiceProvider services, Document order, BillingMode mode)
    {
        var viewModel = services.GetRequiredService<BillingViewModel>();
        await viewModel.LoadAsync(order, mode);
        var main = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<Window>(Application.Current.Windows), w => w.IsActive)
                   ?? Application.Current.MainWindow;
        var window = new BillingWindow(viewModel) { Owner = main };
        window.ShowDialog();
        // CreatedId is returned even when the user did not confirm; only the mode becomes null in
        // that case.
        return (viewModel.CreatedId, viewModel.Confirmed ? viewModel.Mode : null);
    }
}
