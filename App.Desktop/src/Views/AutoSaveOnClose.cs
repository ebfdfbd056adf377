using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using App.Desktop.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.Views;

/// <summary>
/// Makes the editor editing-session style: when the window closes (routed through
/// <see cref="Window.Closing"/>) with unsaved changes, the close is cancelled and the save command
/// runs instead. Escape closes the window the same way.
/// </summary>
internal sealed class AutoSaveOnClose
{
    /// <summary>
    /// The window and command are kept so the closing handler can run the save on this window's
    /// dispatcher.
    /// </summary>
    private readonly Window _window;
    private readonly EditorViewModel _viewModel;
    private readonly IAsyncRelayCommand _save;
    /// <summary>
    /// Once set it is never reset, so every later close also goes through without saving.
    /// </summary>
    private bool _closeAllowed;

    private AutoSaveOnClose(Window window, EditorViewModel viewModel, IAsyncRelayCommand save)
    {
        _window = window;
        _viewModel = viewModel;
        _save = save;
        window.Closing += OnClosing;
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Marked handled so no control inside the window also reacts to Escape.
                e.Handled = true;
                window.Close();
            }
        };
    }

    /// <summary>Attaches to <paramref name="window"/>; call right after the window is constructed.</summary>
    public static AutoSaveOnClose Attach(Window window, EditorViewModel viewModel, IAsyncRelayCommand save)
        => new(window, viewModel, save);

    /// <summary>Lets the next close through (used by the explicit Save button, which saves first).</summary>
    public void AllowClose() => _closeAllowed = true;

    /// <summary>
    /// Async void because Closing is an event handler; the cancel must be set before the first
    /// await, since WPF reads it when the handler returns.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_closeAllowed)
        {
            return;
        }
        // WPF commits a focused grid cell/textbox only on LostFocus, so force out every pending
        // edit before deciding whether there is anything to save.
        App.Desktop.Services.BindingFlush.AllWindows();
        if (!_viewModel.HasUnsavedChanges)
        {
            return; // nothing to save — close normally.
        }
        // After cancelling, the save command decides whether and how the window closes.
        e.Cancel = true;
        // Run the save on a later dispatcher tick, so the forced-out edits above reach the view
        // model first.
        await _window.Dispatcher.InvokeAsync(() => _save.ExecuteAsync(null)).Task.Unwrap();
    }
}
