/*
 * Loads a customer's file by id and shows it in a modal dialog over the active window.
 * Double-clicking a document or project runs the view model's matching open command, and the close
 * handler shuts the window.
 */
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

public partial class CustomerFileWindow : FluentWindow
{
    /// <summary>
    /// Kept as a typed field so the double-click handlers can reach the commands without casting
    /// DataContext.
    /// </summary>
    private readonly CustomerFileViewModel _viewModel;

    private CustomerFileWindow(CustomerFileViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    public static async Task OpenAsync(IServiceProvider services, Guid customerId)
    {
        var viewModel = services.GetRequiredService<CustomerFileViewModel>();
        await viewModel.LoadAsync(customerId);
        var main = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<Window>(Application.Current.Windows), w => w.IsActive)
                   ?? Application.Current.MainWindow;
        var window = new CustomerFileWindow(viewModel) { Owner = main };
        window.ShowDialog();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The command gets a null parameter, so the clicked row is not passed from here.
    /// </summary>
    private void OnDocumentDoubleClick(object sender, MouseButtonEventArgs e) => _viewModel.OpenDocumentCommand.Execute(null);

    private void OnProjectDoubleClick(object sender, MouseButtonEventArgs e) => _viewModel.OpenProjectCommand.Execute(null);
}
