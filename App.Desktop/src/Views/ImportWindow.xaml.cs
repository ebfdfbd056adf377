/*
 * Shows the import dialog modally for one ImportKind and returns whether the view model reports an
 * import; the view model closes the window by raising CloseRequested.
 */
using System.Windows;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// The import dialog, shown modally.
/// </summary>
public partial class ImportWindow : FluentWindow
{
    private ImportWindow(ImportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }

    /// <summary>True when something was imported.</summary>
    public static bool Open(IServiceProvider services, ImportKind kind)
    {
        var viewModel = services.GetRequiredService<ImportViewModel>();
        // The kind must be set before the window is built, since the window binds straight to this
        // view model.
        viewModel.Initialize(kind);
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        new ImportWindow(viewModel) { Owner = owner }.ShowDialog();
        return viewModel.Imported;
    }
}
