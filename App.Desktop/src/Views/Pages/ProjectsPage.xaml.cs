using System.Windows;
using System.Windows.Input;
using App.Desktop.ViewModels;

namespace App.Desktop.Views.Pages;

/// <summary>The project list — open a project from the list to work on it.</summary>
public partial class ProjectsPage
{
    private readonly ProjectsViewModel _viewModel;

    public ProjectsPage(ProjectsViewModel viewModel)
    {
        InitializeComponent();
        PageLayout.UseOwnScrolling(this);

        _viewModel = viewModel;
        DataContext = viewModel;
        // Loads the list each time the page is shown.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    // ---------------------------------------------------------------- open at hand

    // Opening a project from the list — the everyday use of this page. Enter does the same on the focused row.
    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nothing opens when no row is selected.
        if (_viewModel.Selected is not null)
            _viewModel.OpenCommand.Execute(_viewModel.Selected);
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _viewModel.Selected is not null)
        {
            // Handled first so the list does not also act on Enter.
            e.Handled = true;
            _viewModel.OpenCommand.Execute(_viewModel.Selected);
        }
    }
}
