using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.ViewModels;
using App.Desktop.Resources;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// The three open-item lists – offene Posten, Mahnlauf, regelmäßige Rechnungen – as one
/// window with three tabs.
/// </summary>
public partial class OpenItemsWindow : FluentWindow
{
    private readonly OpenItemsViewModel _viewModel;

    private OpenItemsWindow(OpenItemsViewModel viewModel, Section section)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;
        // Any other value falls back to the open-items tab.
        Tabs.SelectedItem = section switch
        {
            Section.Dunning => DunningTab,
            Section.Recurring => RecurringTab,
            _ => OpenTab,
        };

        // The list is read when the window is shown rather than when it is built.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    /// <summary>Opens the window on one tab and reports whether anything changed.</summary>
    public static bool Show(IServiceProvider services, Section section = Section.OpenItems)
    {
        // The active window owns the dialog so it centres over the window that opened it. The main
        // window is used when none is active.
        var owner = System.Windows.Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current.MainWindow;
        var window = new OpenItemsWindow(services.GetRequiredService<OpenItemsViewModel>(), section) { Owner = owner };
        window.ShowDialog();

        // Read after the modal loop ends, so it covers everything done while the window was open.
        return window._viewModel.Changed;
    }

    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e) => _viewModel.OpenCommand.Execute(null);
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>Which list the window opens on.</summary>
    public enum Section { OpenItems, Dunning, Recurring }
}
