/*
 * Settings view whose code only loads its markup on construction.
 */
namespace App.Desktop.Views.Settings;

public partial class LicenseView
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
