/*
 * Code-behind for a settings control that only loads its markup.
 */
using System.Windows.Controls;

namespace App.Desktop.Views.Settings;

public partial class DatevSettingsView : UserControl
{
    public DatevSettingsView()
    {
        InitializeComponent();
    }
}
