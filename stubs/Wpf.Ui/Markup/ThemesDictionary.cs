// Stand-in for Wpf.Ui's ThemesDictionary: the theme brushes the desktop's views name, in a light and a
// dark set; merge it into App.xaml's resources.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme = ApplicationTheme.Light;

    public ThemesDictionary() => Fill();

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            Fill();
        }
    }

    private void Fill()
    {
        var dark = _theme == ApplicationTheme.Dark;
        Set("AccentFillColorDefaultBrush", dark ? "#6C9BFF" : "#2457D6");
        Set("TextOnAccentFillColorPrimaryBrush", dark ? "#000000" : "#FFFFFF");
        Set("CardBackgroundFillColorDefaultBrush", dark ? "#2B2B2B" : "#FFFFFF");
        Set("SystemFillColorCriticalBrush", dark ? "#FF99A4" : "#C42B1C");
    }

    private void Set(string key, string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        this[key] = brush;
    }
}
