using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.Desktop.Services;

/// <summary>
/// Pushes pending text-box edits into their bound view models.
///
/// WPF binds TextBox.Text with UpdateSourceTrigger=LostFocus, so the view model
/// only learns about the last character once focus leaves the field. A command that
/// fires while the cursor is still in a field would therefore read a stale value.
///
/// This flushes the pending value at the moment a command runs.
/// </summary>
public static class BindingFlush
{
    /// <summary>Flushes every bound text box and editable combo box in every open window.</summary>
    public static void AllWindows()
    {
        // With no current Application, nothing is flushed; OfType turns the untyped window
        // collection into windows.
        foreach (var window in System.Windows.Application.Current?.Windows.OfType<Window>()
                               ?? Array.Empty<Window>())
        {
            Flush(window);
        }
    }

    private static void Flush(DependencyObject element)
    {
        if (element is TextBox box)
        {
            // Null when Text has no binding. UpdateSource pushes the value even though the trigger
            // is LostFocus.
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
        else if (element is ComboBox combo && combo.IsEditable)
        {
            combo.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
        }

        // Only elements already in the visual tree are reached, so fields that are not yet
        // templated are skipped.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            Flush(VisualTreeHelper.GetChild(element, i));
        }
    }
}
