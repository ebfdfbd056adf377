// Stand-in for Wpf.Ui's FluentWindow: a plain WPF Window that keeps the system frame; the title-bar
// and backdrop settings are stored only (backdrops are a Windows 11 frame effect).
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>Backdrop material a FluentWindow asks for.</summary>
public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed }

public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
        DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
            new PropertyMetadata(false));

    public static readonly DependencyProperty WindowBackdropTypeProperty =
        DependencyProperty.Register(nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
            new PropertyMetadata(WindowBackdropType.None));

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }
}
