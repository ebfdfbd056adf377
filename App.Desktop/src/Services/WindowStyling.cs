using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Desktop.Services;

/// <summary>
/// Applies the Norbemex visual design to every Window as it is loaded, without
/// touching the individual window definitions. A class-level Loaded handler
/// sets the design-system defaults (background, foreground, body font, tabular
/// numerals, the Norbemex glyph icon) and keeps the window inside the work area.
/// </summary>
public static class WindowStyling
{
    static readonly ImageSource Icon = new BitmapImage(
        new Uri("pack://application:,,,/Assets/norbemex-mark.png", UriKind.Absolute));

    /// <summary>
    /// Registers the class-level Loaded handler — call once at startup.
    /// </summary>
    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(Window),
            FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
        // A Frame passes no inherited value to its page, so each page takes the brand text colour itself.
        EventManager.RegisterClassHandler(typeof(Page), FrameworkElement.LoadedEvent, new RoutedEventHandler(
            (sender, _) => ((Page)sender).SetResourceReference(Page.ForegroundProperty, "Brand.Brush.Text")));
    }

    /// <summary>
    /// Paints a window with the brand defaults; an icon already set on the
    /// window is kept.
    /// </summary>
    public static void Apply(Window window)
    {
        // Resource references follow later changes to the brand resources, unlike a one-time value
        // copy.
        window.SetResourceReference(Window.BackgroundProperty, "Brand.Brush.PageBackground");
        window.SetResourceReference(Window.ForegroundProperty, "Brand.Brush.Text");
        window.SetResourceReference(Window.FontFamilyProperty, "Brand.Font");
        window.SetResourceReference(Window.FontSizeProperty, "Brand.FontSize.Body");
        Typography.SetNumeralAlignment(window, FontNumeralAlignment.Tabular);

        // Keeps an icon the window set for itself; the shared image is only the fallback.
        window.Icon ??= Icon;

        // A Panel used as the window's content gets the page background too,
        // unless it already has a background of its own.
        if (window.Content is Panel host && host.Background is null)
        {
            host.SetResourceReference(Panel.BackgroundProperty, "Brand.Brush.PageBackground");
        }
    }

    /// <summary>
    /// Clamps a window to the usable work area so its size and position stay
    /// on screen, centring it on an axis where it would overflow.
    /// </summary>
    public static void FitToWorkArea(Window window)
    {
        // A maximized or minimized window is laid out by the system, so its size and position are
        // left alone.
        if (window.WindowState != WindowState.Normal)
        {
            return; // only windows in the normal state are resized
        }

        var workArea = SystemParameters.WorkArea;
        // Lowering MinHeight and MinWidth first lets the clamps below shrink a window whose
        // minimum exceeds the screen.
        window.MinHeight = Math.Min(window.MinHeight, workArea.Height);
        window.MinWidth = Math.Min(window.MinWidth, workArea.Width);

        // Width and Height are NaN when the window sizes to content, so the rendered size is used
        // instead.
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        if (width > workArea.Width)
        {
            window.Width = width = workArea.Width;
        }
        if (height > workArea.Height)
        {
            window.Height = height = workArea.Height;
        }

        // A NaN Left means no explicit position yet; centring also catches a window hanging past
        // either edge. Example: work area 0..1920, width 1200 gives Left 360.
        if (double.IsNaN(window.Left) || window.Left < workArea.Left ||
            window.Left + width > workArea.Right)
        {
            window.Left = workArea.Left + (workArea.Width - width) / 2;
        }
        if (double.IsNaN(window.Top) || window.Top < workArea.Top ||
            window.Top + height > workArea.Bottom)
        {
            window.Top = workArea.Top + (workArea.Height - height) / 2;
        }
    }

    static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Only the window's own Loaded event is handled.
        if (sender is Window window && e.OriginalSource == window)
        {
            Apply(window);
            FitToWorkArea(window);
        }
    }
}
