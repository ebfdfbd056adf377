// Stand-in for Wpf.Ui's theme switching: sets the light or dark brushes of the ThemesDictionary
// merged into the application's resources.
using System.Windows;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light }

public static class ApplicationThemeManager
{
    /// <summary>The theme last applied, Light until one is.</summary>
    public static ApplicationTheme GetAppTheme() =>
        Find()?.Theme ?? ApplicationTheme.Light;

    public static void Apply(ApplicationTheme theme)
    {
        if (Find() is { } themes)
        {
            themes.Theme = theme == ApplicationTheme.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light;
        }
    }

    private static ThemesDictionary? Find() =>
        Application.Current?.Resources.MergedDictionaries.OfType<ThemesDictionary>().FirstOrDefault();
}
