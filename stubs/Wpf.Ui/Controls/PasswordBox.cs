// Stand-in for Wpf.Ui's PasswordBox: WPF's own PasswordBox is sealed, so this control hosts one and
// passes its Password through.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class PasswordBox : ContentControl
{
    private readonly System.Windows.Controls.PasswordBox _inner = new();

    public PasswordBox()
    {
        Content = _inner;
        Focusable = false;
        IsTabStop = false;
    }

    public string Password
    {
        get => _inner.Password;
        set => _inner.Password = value;
    }

    public event RoutedEventHandler PasswordChanged
    {
        add => _inner.PasswordChanged += value;
        remove => _inner.PasswordChanged -= value;
    }

    /// <summary>Focus goes to the hosted box, where the typing happens.</summary>
    public new bool Focus() => _inner.Focus();
}
