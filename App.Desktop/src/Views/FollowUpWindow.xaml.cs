/*
 * Shows the follow-up list as a modal dialog whose view model loads its data after the window has
 * loaded, and reports whether anything changed. A double-click runs the view model's open command,
 * and the close button simply closes the window.
 */
using System.Windows;
using System.Windows.Input;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// The follow-up dialog — a snapshot, loaded when shown and closed again.
/// </summary>
public partial class FollowUpWindow : FluentWindow
{
    private readonly FollowUpViewModel _viewModel;

    private FollowUpWindow(FollowUpViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Loading on Loaded lets the window appear before the data arrives.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    public static bool Open(IServiceProvider services)
    {
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        var window = new FollowUpWindow(services.GetRequiredService<FollowUpViewModel>()) { Owner = owner };
        window.ShowDialog();
        // Read after ShowDialog returns, so it reflects everything done while the dialog was open.
        return window._viewModel.Changed;
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e) => _viewModel.OpenCommand.Execute(null);

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
