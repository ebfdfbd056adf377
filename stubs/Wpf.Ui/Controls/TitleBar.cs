// Stand-in for Wpf.Ui's TitleBar: the stand-in FluentWindow keeps the system frame, so this bar
// takes no room; it hands its Title to the window when the window has none of its own.
using System.Windows;

namespace Wpf.Ui.Controls;

public class TitleBar : FrameworkElement
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata(null, (d, _) => ((TitleBar)d).PassTitle()));

    public TitleBar()
    {
        Visibility = Visibility.Collapsed;
        Loaded += (_, _) => PassTitle();
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private void PassTitle()
    {
        if (Window.GetWindow(this) is { } window && string.IsNullOrEmpty(window.Title) && !string.IsNullOrEmpty(Title))
        {
            window.Title = Title;
        }
    }
}
