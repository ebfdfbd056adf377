using System.Windows.Controls;

namespace App.Desktop.Views.Settings;

/// <summary>
/// Number ranges. Every value on this screen is bound to the settings being edited.
/// </summary>
public partial class NumberRangesView : UserControl
{
    /// <summary>
    /// Nothing to wire in code; all values come through bindings.
    /// </summary>
    public NumberRangesView()
    {
        InitializeComponent();
    }
}
