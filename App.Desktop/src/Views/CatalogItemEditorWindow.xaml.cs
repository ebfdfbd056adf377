using System;
using System.Windows;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace App.Desktop.Views;

/// <summary>Modal editor for one catalogue article. The form scrolls back to the top whenever
/// the list of validation errors changes.</summary>
public partial class CatalogItemEditorWindow : Wpf.Ui.Controls.FluentWindow
{
    private CatalogItemEditorWindow(CatalogItemEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Errors.CollectionChanged += (_, _) => Scroller.ScrollToTop();
        var autoSave = AutoSaveOnClose.Attach(this, viewModel, viewModel.SaveCommand);
        viewModel.CloseRequested += (_, changed) =>
        {
            autoSave.AllowClose();
            DialogResult = changed;
            Close();
        };
    }

    /// <summary>Shows the editor modally; null id = new article. True when closed with changes.</summary>
    public static bool Open(IServiceProvider services, Guid? itemId = null)
    {
        var viewModel = services.GetRequiredService<CatalogItemEditorViewModel>();
        var window = new CatalogItemEditorWindow(viewModel) { Owner = System.Windows.Application.Current.MainWindow };
        window.Loaded += async (_, _) =>
        {
            await viewModel.LoadAsync(itemId);
            window.ShortBox.Focus();
            // ContextIdle runs after pending binding and layout work, so the saved-state snapshot
            // includes what the controls write back after loading. An earlier snapshot would make
            // an untouched record count as changed.
            await window.Dispatcher.InvokeAsync(viewModel.RememberSavedState, System.Windows.Threading.DispatcherPriority.ContextIdle);
        };
        // A null result, from a close without DialogResult, counts as unchanged.
        return window.ShowDialog() == true;
    }
}
