using System.Windows;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// Modal editor for one appointment; unsaved changes are saved when the window closes. The date
/// box is filled here, since the picker works on DateTime and the view model on DateOnly.
/// </summary>
public partial class AppointmentWindow : FluentWindow
{
    private AppointmentWindow(AppointmentViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        var autoSave = AutoSaveOnClose.Attach(this, viewModel, viewModel.SaveCommand);
        viewModel.CloseRequested += (_, changed) =>
        {
            autoSave.AllowClose();
            DialogResult = changed;
            Close();
        };
        DateBox.SelectedDateChanged += (_, _) =>
            viewModel.Date = DateBox.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;
    }

    /// <summary>Shows an existing appointment; true when closed with changes.</summary>
    public static bool Open(IServiceProvider services, Guid id) =>
        Show(services, vm => vm.LoadAsync(id, DateOnly.FromDateTime(DateTime.Today), null, null));

    /// <summary>
    /// Shows a new appointment on <paramref name="date"/>, from <paramref name="start"/> when given,
    /// assigned to <paramref name="member"/> and filed under the project <paramref name="projectId"/>
    /// when given; true when it was saved.
    /// </summary>
    public static bool OpenNew(IServiceProvider services, DateOnly date, TimeOnly? start = null,
        Guid? member = null, Guid? projectId = null) =>
        Show(services, vm => vm.LoadAsync(null, date, start, member, projectId));

    private static bool Show(IServiceProvider services, Func<AppointmentViewModel, Task> load)
    {
        var viewModel = services.GetRequiredService<AppointmentViewModel>();
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;
        var window = new AppointmentWindow(viewModel) { Owner = owner };
        window.Loaded += async (_, _) =>
        {
            await load(viewModel);
            window.DateBox.SelectedDate = viewModel.Date?.ToDateTime(TimeOnly.MinValue);
            window.TitleBox.Focus();
            // Taken once the controls have written back, so an untouched appointment is no edit.
            await window.Dispatcher.InvokeAsync(viewModel.RememberSavedState, System.Windows.Threading.DispatcherPriority.ContextIdle);
        };
        return window.ShowDialog() == true;
    }
}
