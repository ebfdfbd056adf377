using System.Windows.Controls;

namespace App.Desktop.Views.Settings;

/// <summary>
/// The dunning settings.
/// </summary>
public partial class DunningSettingsView : UserControl
{
    /// <summary>
    /// Layout only; the screen is driven by its bindings.
    /// </summary>
    public DunningSettingsView()
    {
        InitializeComponent();
    }
}
