// Stand-in for Wpf.Ui's InfoBar: a plain bordered message strip, shown while IsOpen, coloured by
// Severity, with a close button when IsClosable.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public enum InfoBarSeverity { Informational, Success, Warning, Error }

public class InfoBar : Border
{
    public static readonly DependencyProperty TitleProperty = Register(nameof(Title), typeof(string), null);
    public static readonly DependencyProperty MessageProperty = Register(nameof(Message), typeof(string), null);
    public static readonly DependencyProperty SeverityProperty =
        Register(nameof(Severity), typeof(InfoBarSeverity), InfoBarSeverity.Informational);
    public static readonly DependencyProperty IsClosableProperty = Register(nameof(IsClosable), typeof(bool), true);
    public static readonly DependencyProperty IsOpenProperty = Register(nameof(IsOpen), typeof(bool), false);

    // The strip stays light in either theme, so its text stays dark.
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Black };
    private readonly System.Windows.Controls.Button _close = new() { Content = "✕", Padding = new Thickness(6, 0, 6, 0) };

    public InfoBar()
    {
        Padding = new Thickness(12, 8, 12, 8);
        CornerRadius = new CornerRadius(4);
        BorderThickness = new Thickness(1);
        _close.Click += (_, _) => IsOpen = false;
        DockPanel.SetDock(_close, Dock.Right);
        var panel = new DockPanel();
        panel.Children.Add(_close);
        panel.Children.Add(_text);
        Child = panel;
        Update();
    }

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Message { get => (string?)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public InfoBarSeverity Severity { get => (InfoBarSeverity)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public bool IsClosable { get => (bool)GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

    private static DependencyProperty Register(string name, Type type, object? fallback) =>
        DependencyProperty.Register(name, type, typeof(InfoBar),
            new PropertyMetadata(fallback, (d, _) => ((InfoBar)d).Update()));

    private void Update()
    {
        _text.Text = string.IsNullOrEmpty(Title) ? Message : Title + "\n" + Message;
        _close.Visibility = IsClosable ? Visibility.Visible : Visibility.Collapsed;
        Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
        var (back, line) = Severity switch
        {
            InfoBarSeverity.Error => ("#FDE7E9", "#C42B1C"),
            InfoBarSeverity.Warning => ("#FFF4CE", "#9D5D00"),
            InfoBarSeverity.Success => ("#DFF6DD", "#0F7B0F"),
            _ => ("#F0F4FA", "#2457D6"),
        };
        Background = (Brush)new BrushConverter().ConvertFromString(back)!;
        BorderBrush = (Brush)new BrushConverter().ConvertFromString(line)!;
    }
}
