using System.Windows;
using System.Windows.Controls;

namespace App.Desktop.Views.Pages;

/// <summary>Resolves the dashboard's block templates — by widget for ordinary blocks, by instance type for the other
/// sections. Built on <see cref="FrameworkElement.TryFindResource"/>, which walks the container's own resources, then its
/// ancestors' and the application's.</summary>
public sealed class DashboardBlockSelector : DataTemplateSelector
{
    // Items of no known kind, and widgets or types without a template, get no template.
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // Resource lookup needs a FrameworkElement; any other container gets no template.
        if (container is not FrameworkElement element)
            return null;

        // Blocks are matched by their widget name, for example "Block.Chart"; sections by their
        // runtime type, so a subclass needs its own template.
        return item switch
        {
            ViewModels.DashboardBlockRow block => element.TryFindResource($"Block.{block.Widget}") as DataTemplate,
            ViewModels.DashboardRow section => element.TryFindResource(new DataTemplateKey(section.GetType())) as DataTemplate,
            _ => null,
        };
    }
}
