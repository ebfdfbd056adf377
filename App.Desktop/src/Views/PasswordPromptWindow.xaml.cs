using System.Windows;
using Wpf.Ui.Controls;

namespace App.Desktop.Views;

/// <summary>
/// Asks for a password in a masked box on a window of its own.
/// </summary>
public partial class PasswordPromptWindow : FluentWindow
{
    private PasswordPromptWindow(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
        // Focus is set on Loaded because the box cannot take focus before the window is shown.
        Loaded += (_, _) => PasswordInput.Focus();
    }

    /// <summary>Returns the password, or <c>null</c> when the user cancelled.</summary>
    public static string? Ask(string message)
    {
        var window = new PasswordPromptWindow(message) { Owner = System.Windows.Application.Current.MainWindow };
        // The box is read after the dialog closes. The password is returned only when OK set
        // DialogResult to true.
        return window.ShowDialog() == true ? window.PasswordInput.Password : null;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
