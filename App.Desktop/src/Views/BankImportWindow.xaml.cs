/*
 * Shows the bank import dialog modally, optionally loading a file into its view model first, and
 * returns that view model's result after the dialog closes; the view model closes the window by
 * raising CloseRequested.
 */
using App.Data.Services;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

public partial class BankImportWindow : FluentWindow
{
    private BankImportWindow(BankImportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }

    public static async Task<BankImportResult?> ShowAsync(IServiceProvider services, string? file = null)
    {
        var viewModel = services.GetRequiredService<BankImportViewModel>();
        if (file != null)
        {
            await viewModel.LoadAsync(file);
        }
        // The owner is the currently active window; when none is active, FirstOrDefault yields
        // null and the main window is used instead.
        var main = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<Window>(Application.Current.Windows), w => w.IsActive)
                   ?? Application.Current.MainWindow;
        var window = new BankImportWindow(viewModel) { Owner = main };
        window.ShowDialog();
        return viewModel.Result;
    }
}
