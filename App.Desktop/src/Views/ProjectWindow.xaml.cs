/*
 * Hosts the project editor as a modal dialog around a ProjectViewModel taken from the service
 * provider. Open picks an owner, shows the window and, once it has loaded, loads the project and
 * records its saved state. Every close path (a view-model request, Escape or the title bar) runs
 * the Closing handler. That handler calls BindingFlush.AllWindows and, when there are unsaved
 * changes, cancels the close until SaveBeforeCloseAsync reports success.
 */
using System.Windows;
using System.Windows.Input;
using App.Desktop.ViewModels;
using App.Desktop.Resources;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

public partial class ProjectWindow : FluentWindow
{
    private readonly ProjectViewModel _viewModel;
    /// <summary>
    /// Set only after a successful save-before-close, so the second Close call skips the
    /// unsaved-changes check.
    /// </summary>
    private bool _closeAllowed;

    private ProjectWindow(ProjectViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.CloseRequested += (_, _) => Close();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
        Closing += async (_, e) =>
        {
            if (_closeAllowed)
                return;

            App.Desktop.Services.BindingFlush.AllWindows();
            if (!_viewModel.HasUnsavedChanges)
                return;

            // Cancel must be set before the first await, because WPF reads it when the handler
            // returns; the window is closed again only if the save returns true.
            e.Cancel = true;
            if (await Dispatcher.InvokeAsync(_viewModel.SaveBeforeCloseAsync).Task.Unwrap())
            {
                _closeAllowed = true;
                Close();
            }
        };
    }

    public static void Open(IServiceProvider services, Guid? projectId = null)
    {
        var viewModel = services.GetRequiredService<ProjectViewModel>();
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
        var window = new ProjectWindow(viewModel) { Owner = owner };
        window.Loaded += async (_, _) =>
        {
            await viewModel.LoadAsync(projectId);
            if (!projectId.HasValue)
                window.NameBox.Focus();

            // ContextIdle queues this behind pending binding and layout work.
            await window.Dispatcher.InvokeAsync(viewModel.RememberSavedState, System.Windows.Threading.DispatcherPriority.ContextIdle);
        };
        window.ShowDialog();
    }

    private void OnDocumentDoubleClick(object sender, MouseButtonEventArgs e)
        => _viewModel.OpenDocumentCommand.Execute(null);

    private void OnExpenseDoubleClick(object sender, MouseButtonEventArgs e)
        => _viewModel.OpenExpenseCommand.Execute(null);
}
