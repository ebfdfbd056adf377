/*
 * Attached string properties hold resource keys rather than brushes. Setting one makes its change
 * callback attach a dynamic resource reference to the matching brush property on the same element.
 * Because the reference is dynamic, the brush re-resolves when the resource under that key is
 * replaced.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace App.Desktop.Views.Controls;

/// <summary>
/// Attached properties that bind a brush property to a theme resource key as a
/// dynamic resource reference, so the value follows theme switching.
/// </summary>
public static class ResourceRef
{
    /// <summary>
    /// The key is applied only when the value changes, so setting the same key again does nothing.
    /// </summary>
    public static readonly DependencyProperty BackgroundProperty =
        DependencyProperty.RegisterAttached("Background", typeof(string), typeof(ResourceRef),
            new PropertyMetadata(null, (d, e) => Apply(d, Border.BackgroundProperty, e.NewValue as string)));

    public static readonly DependencyProperty BorderBrushProperty =
        DependencyProperty.RegisterAttached("BorderBrush", typeof(string), typeof(ResourceRef),
            new PropertyMetadata(null, (d, e) => Apply(d, Border.BorderBrushProperty, e.NewValue as string)));

    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.RegisterAttached("Foreground", typeof(string), typeof(ResourceRef),
            new PropertyMetadata(null, (d, e) => Apply(d, TextBlock.ForegroundProperty, e.NewValue as string)));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.RegisterAttached("Fill", typeof(string), typeof(ResourceRef),
            new PropertyMetadata(null, (d, e) => Apply(d, Shape.FillProperty, e.NewValue as string)));

    public static string? GetFill(DependencyObject d) => (string?)d.GetValue(FillProperty);
    public static void SetFill(DependencyObject d, string? value) => d.SetValue(FillProperty, value);
    public static string? GetBackground(DependencyObject d) => (string?)d.GetValue(BackgroundProperty);
    public static void SetBackground(DependencyObject d, string? value) => d.SetValue(BackgroundProperty, value);
    public static string? GetBorderBrush(DependencyObject d) => (string?)d.GetValue(BorderBrushProperty);
    public static void SetBorderBrush(DependencyObject d, string? value) => d.SetValue(BorderBrushProperty, value);
    public static string? GetForeground(DependencyObject d) => (string?)d.GetValue(ForegroundProperty);
    public static void SetForeground(DependencyObject d, string? value) => d.SetValue(ForegroundProperty, value);

    /// <summary>
    /// Elements that are not FrameworkElements are ignored, as are null or empty keys. Resetting a
    /// key to null therefore leaves the earlier reference on the element.
    /// </summary>
    private static void Apply(DependencyObject d, DependencyProperty property, string? key)
    {
        if (d is FrameworkElement fe && !string.IsNullOrEmpty(key))
        {
            fe.SetResourceReference(property, key);
        }
    }
}
