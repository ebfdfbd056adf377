/*
 * Code-behind for the units settings view; it only loads the XAML.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace App.Desktop.Views.Settings;

public partial class UnitsView : UserControl
{
    public UnitsView() => this.InitializeComponent();
}
