/*
 * Backup settings control that passes both password box entries to its view model, then empties
 * them.
 */
using System.Windows;
using System.Windows.Controls;
using App.Desktop.ViewModels;

namespace App.Desktop.Views.Settings;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
    }

    private async void OnSetPassword(object sender, RoutedEventArgs e)
    {
        if (DataContext is BackupViewModel vm)
        {
            await vm.SetPasswordAsync(Pw1.Password, Pw2.Password);
            // Runs only once the awaited call returns without throwing.
            Pw1.Password = "";
            Pw2.Password = "";
        }
    }
}
