using System.Windows.Controls;

namespace App.Desktop.Views.Settings;

/// <summary>
/// The document layout settings.
/// </summary>
public partial class LayoutView : UserControl
{
    /// <summary>
    /// Layout only; the screen is driven by its bindings.
    /// </summary>
    public LayoutView()
    {
        InitializeComponent();
    }
}
