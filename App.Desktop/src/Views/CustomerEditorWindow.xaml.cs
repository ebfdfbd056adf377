using System;
using System.Linq;
using System.Windows;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace App.Desktop.Views;

/// <summary>Modal customer editor without a save button; changes are saved when the window closes.
/// The form scrolls back to the top whenever the list of validation errors changes.</summary>
public partial class CustomerEditorWindow : Wpf.Ui.Controls.FluentWindow
{
    private CustomerEditorWindow(CustomerEditorViewModel viewModel)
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

    /// <summary>Shows the editor for a brand-new customer; returns its id when one was created.</summary>
    public static Guid? OpenForNew(IServiceProvider services)
    {
        var viewModel = services.GetRequiredService<CustomerEditorViewModel>();
        // Id is read only on a true result, so a new customer that was not saved yields null.
        return Show(viewModel, null) ? viewModel.Customer.Id : (Guid?)null;
    }

    /// <summary>
    /// Shows the editor for an existing customer; true when closed with changes. A fresh view model
    /// is resolved for every open.
    /// </summary>
    public static bool Open(IServiceProvider services, Guid? customerId = null) =>
        Show(services.GetRequiredService<CustomerEditorViewModel>(), customerId);

    private static bool Show(CustomerEditorViewModel viewModel, Guid? customerId)
    {
        // The active window may be another dialog that opened this one, so owning to it keeps
        // stacked modal windows in order. MainWindow is the fallback when no window is active.
        var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current.MainWindow;
        var window = new CustomerEditorWindow(viewModel) { Owner = owner };
        window.Loaded += async (_, _) =>
        {
            // Loading comes first so IsPrivate reflects this record when picking the box to focus.
            await viewModel.LoadAsync(customerId);
            (viewModel.IsPrivate ? window.FirstBox : window.CompanyBox).Focus();
            // Opening a record and closing it untouched is no edit.
            await window.Dispatcher.InvokeAsync(viewModel.RememberSavedState, System.Windows.Threading.DispatcherPriority.ContextIdle);
        };
        // ShowDialog yields null when DialogResult was never set, which counts as false.
        return window.ShowDialog() == true;
    }
}
