/*
 * Shows the expense editor as a modal window whose view model is loaded before the window is
 * created, and reports whether it saved. OpenAsync passes the optional expense id, file, inbox
 * file and project id through to LoadAsync. The view model closes the window through
 * CloseRequested, and a file dropped on the window is handed to UseFile.
 */
using System.Windows;
using App.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace App.Desktop.Views;

public partial class ExpenseEditorWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly ExpenseEditorViewModel _viewModel;

    private ExpenseEditorWindow(ExpenseEditorViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
        Loaded += (_, _) => SupplierBox.Focus();
    }

    /// <summary>True when something was saved.</summary>
    public static async Task<bool> OpenAsync(IServiceProvider services, Guid? expenseId = null,
        string? file = null, string? inboxFile = null, Guid? projectId = null)
    {
        var viewModel = services.GetRequiredService<ExpenseEditorViewModel>();
        await viewModel.LoadAsync(expenseId, file, inboxFile, projectId);
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        new ExpenseEditorWindow(viewModel) { Owner = owner }.ShowDialog();
        return viewModel.Saved;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only drags that carry files get the copy cursor; anything else is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // From a multi-file drop only the first file is used; the rest are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            _viewModel.UseFile(files[0]);
    }
}
