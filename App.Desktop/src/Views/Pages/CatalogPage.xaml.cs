/*
 * Code-behind for the catalog page: the injected view model is both the data context and the
 * target of the row handlers, and its LoadAsync runs each time the page is loaded. A double-click
 * or Return in the grid runs the edit command on the selected entry.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Input;
using App.Desktop.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.Views.Pages;

public partial class CatalogPage : Page
{
    private readonly CatalogViewModel _viewModel;

    public CatalogPage(CatalogViewModel viewModel)
    {
        this.InitializeComponent();
        PageLayout.UseOwnScrolling(this);
        _viewModel = viewModel;
        this.DataContext = viewModel;
        this.Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Acts on the view model's current selection, not on the clicked element, and does nothing
        // while nothing is selected.
        if (_viewModel.Selected is not null)
            _viewModel.EditCommand.Execute(_viewModel.Selected);
    }

    private void OnGridKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && _viewModel.Selected is not null)
        {
            e.Handled = true;
            _viewModel.EditCommand.Execute(_viewModel.Selected);
        }
    }
}
