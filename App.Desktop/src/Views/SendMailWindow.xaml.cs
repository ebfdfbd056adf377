/*
 * Shows the mail dialog for a document around a SendMailViewModel from the service provider,
 * closing when the view model raises CloseRequested.
 */
using System.Windows;
using App.Core.Domain;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

public partial class SendMailWindow : FluentWindow
{
    private SendMailWindow(SendMailViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }

    /// <summary>Opens the mail dialog; returns the confirmation text (null if cancelled).</summary>
    public static async Task<string?> ShowAsync(IServiceProvider services, Document document, bool followUp = false)
    {
        var viewModel = services.GetRequiredService<SendMailViewModel>();
        // Loading finishes before the window is built, so the fields are filled when the dialog
        // first appears.
        await viewModel.LoadAsync(document, followUp);

        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
        var window = new SendMailWindow(viewModel) { Owner = owner };
        // Focus goes to the recipient box when no address was loaded, otherwise to the message
        // body.
        window.Loaded += (_, _) => (string.IsNullOrWhiteSpace(viewModel.To) ? window.ToBox : window.BodyBox).Focus();
        window.ShowDialog();

        return viewModel.ResultMessage;
    }
}
