using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace App.Desktop.Services;

/// <summary>
/// Hands the mouse wheel on from a list or text box that cannot scroll further to the page
/// around it, so a page keeps scrolling while the pointer rests on an inner list.
/// </summary>
public static class WheelScrolling
{
    /// <summary>Registers the class-level handler; call once at startup.</summary>
    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(ScrollViewer),
            UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnPreviewMouseWheel));
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        // The preview tunnels through every scroll viewer; only the innermost one decides.
        if (e.Handled || !ReferenceEquals(InnermostViewer(e.OriginalSource as DependencyObject), viewer))
        {
            return;
        }

        var up = e.Delta > 0;
        var canScroll = viewer.ScrollableHeight > 0
            && (up ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight);
        if (canScroll || VisualTreeHelper.GetParent(viewer) is not UIElement parent)
        {
            return;
        }

        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = viewer,
        });
    }

    private static ScrollViewer? InnermostViewer(DependencyObject? element)
    {
        while (element is not null and not ScrollViewer)
        {
            // Text runs are not visuals; their logical parent leads back into the visual tree.
            element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }
        return element as ScrollViewer;
    }
}
