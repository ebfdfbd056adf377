using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace App.Desktop.Views.Controls;

/// <summary>
/// Keyboard shortcut screen actions. The shortcut runs what the corresponding
/// button would: a Button is invoked through its automation peer's
/// InvokeProvider rather than by raising Click.
/// </summary>
public static class Shortcut
{
    public static readonly DependencyProperty RoleProperty =
        DependencyProperty.RegisterAttached("Role", typeof(ShortcutRole), typeof(Shortcut),
            new PropertyMetadata(ShortcutRole.None));

    public static ShortcutRole GetRole(DependencyObject element) =>
        (ShortcutRole)element.GetValue(RoleProperty);

    public static void SetRole(DependencyObject element, ShortcutRole value) =>
        element.SetValue(RoleProperty, value);

    /// <summary>
    /// Runs the visible, enabled screen action with <paramref name="role"/> and
    /// reports whether one ran.
    /// </summary>
    public static bool Run(DependencyObject root, ShortcutRole role)
    {
        if (Find(root, role) is not { } target)
        {
            return false;
        }
        if (target is Button button)
        {
            (new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke) as IInvokeProvider)?.Invoke();
            return true;
        }
        // Any other element receives keyboard focus; a text box also selects its text.
        if (target is { } element)
        {
            // Focus() sets logical focus and Keyboard.Focus moves keyboard focus, so both are
            // called.
            element.Focus();
            Keyboard.Focus(element);
            if (element is TextBox text)
            {
                text.SelectAll();
            }
            return true;
        }
        return false;
    }

    private static FrameworkElement? Find(DependencyObject? parent, ShortcutRole role)
    {
        if (parent == null)
        {
            return null;
        }
        // The search is depth-first in child order, so the first match in visual order wins.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // Hidden or disabled elements are skipped, but their descendants are still searched.
            if (child is FrameworkElement fe && fe.IsVisible && fe.IsEnabled && GetRole(fe) == role)
            {
                return fe;
            }
            if (Find(child, role) is { } nested)
            {
                return nested;
            }
        }
        return null;
    }
}
