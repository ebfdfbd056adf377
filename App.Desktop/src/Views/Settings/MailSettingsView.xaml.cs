using System.Windows;
using System.Windows.Controls;
using App.Desktop.ViewModels;

namespace App.Desktop.Views.Settings;

/// <summary>
/// Outgoing mail.
/// <para>
/// Most of this is bound straight to <see cref="MailSettingsViewModel"/>; the exception is the
/// password, which a password box does not bind, so the model is handed a way to read and clear it.
/// </para>
/// </summary>
public partial class MailSettingsView : UserControl
{
    public MailSettingsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is MailSettingsViewModel vm)
        {
            // Handed over on every data context change, so a new view model can still read and
            // clear the box without holding the text itself.
            vm.ReadPassword = () => PasswordInput.Password;
            vm.ClearPassword = () => PasswordInput.Password = "";
        }
    }
}
