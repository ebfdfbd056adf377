using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace App.Desktop.Views.Settings;

/// <summary>
/// The text templates screen.
/// </summary>
public partial class TextTemplatesView : UserControl
{
    /// <summary>
    /// Nothing to wire in code; the screen works through its bindings.
    /// </summary>
    public TextTemplatesView()
    {
        InitializeComponent();
    }
}
