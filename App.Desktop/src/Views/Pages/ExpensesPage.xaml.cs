using System.Windows;
using System.Windows.Input;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace App.Desktop.Views.Pages;

/// <summary>The expense receipt list — drop files onto the page to add them as expenses.</summary>
public partial class ExpensesPage
{
    /// <summary>
    /// Kept in a field because the drop and row handlers run outside the constructor.
    /// </summary>
    private readonly ExpensesViewModel _viewModel;

    public ExpensesPage(ExpensesViewModel viewModel, Services.Navigator navigator, IServiceProvider services)
    {
        InitializeComponent();
        PageLayout.UseOwnScrolling(this);

        _viewModel = viewModel;
        DataContext = viewModel;

        // Files are added and the e-invoice is opened only after the list has loaded.
        Loaded += async (_, _) =>
        {
            await viewModel.LoadAsync();

            // A caller may hand over the path of an e-invoice file; it is opened in the viewer at once.
            if (navigator.TakeParameter() is string path)
                viewModel.ErrorMessage = await EInvoiceViewerWindow.OpenAsync(services, path);
        };
        // The view model is disposed every time the page leaves the visual tree.
        Unloaded += (_, _) => viewModel.Dispose();
    }

    // ---------------------------------------------------------------- drag & drop

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; anything else is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        // Marked handled so the page's own drag effect is not overridden further along the route.
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Drops with no file list or an empty one are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            await _viewModel.AddFilesAsync(paths);
    }

    // ---------------------------------------------------------------- open at hand

    // A double-click, or Enter on the focused row, opens the selected expense for editing.
    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.Selected is not null)
            _viewModel.EditCommand.Execute(_viewModel.Selected);
    }

    private void OnGridKeyDown(object sender, KeyEventArgs e)
    {
        // Enter with no selected row is left to the grid.
        if (e.Key == Key.Enter && _viewModel.Selected is not null)
        {
            // Handled first so the grid does not also act on Enter.
            e.Handled = true;
            _viewModel.EditCommand.Execute(_viewModel.Selected);
        }
    }
}
