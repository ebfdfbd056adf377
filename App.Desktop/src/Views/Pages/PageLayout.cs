using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace App.Desktop.Views.Pages;

/// <summary>Lets a page do its own scrolling instead of scrolling inside the frame's scroll viewer.</summary>
public static class PageLayout
{
    /// <summary>
    /// Makes <paramref name="page"/> scroll on its own: once the page is loaded, the scroll viewer it sits in has both scroll
    /// bars switched off and is scrolled to the top, and the page is capped to that viewer's viewport height.
    /// </summary>
    public static void UseOwnScrolling(Page page)
    {
        // Content scrolling is switched on for the page itself, since the outer viewer no longer
        // scrolls it.
        ScrollViewer.SetCanContentScroll(page, true);
        page.Loaded += (_, _) =>
        {
            var scroller = FindFrameScrollViewer(page);
            // Without an enclosing scroll viewer the page keeps its normal layout.
            if (scroller is null)
                return;

            // With both bars disabled, the outer viewer hands the page only its visible size, so
            // the page's own lists scroll instead.
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // Coming back to a page must not leave the outer viewer scrolled down from an earlier
            // page.
            scroller.ScrollToTop();
            // The cap follows the viewport, so resizing the window resizes the page with it.
            page.SetBinding(FrameworkElement.MaxHeightProperty,
                new Binding(nameof(ScrollViewer.ViewportHeight)) { Source = scroller });
        };
    }

    // Walks up from the page to the nearest scroll viewer, stopping at the window.
    private static ScrollViewer? FindFrameScrollViewer(DependencyObject page)
    {
        for (var owner = VisualTreeHelper.GetParent(page);
             owner is not null;
             owner = VisualTreeHelper.GetParent(owner))
        {
            if (owner is ScrollViewer found)
                return found;

            // Stops at the window so no scroll viewer outside the page's own host is changed.
            if (owner is Window)
                return null;
        }

        return null;
    }
}
