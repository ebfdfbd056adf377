using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Desktop.Resources;

namespace App.Desktop.Views.Controls;

/// <summary>
/// The gradient "Pro" marker. The text carries the meaning, not the colour alone;
/// the hint is exposed as tooltip and automation name.
/// </summary>
public sealed class ProBadge : Border
{
    public ProBadge()
    {
        Child = new TextBlock
        {
            Text = Strings.Pro_Badge,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The padding is one unit deeper at the bottom than at the top.
        Padding = new Thickness(7, 1, 7, 2);
        CornerRadius = new CornerRadius(8);
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Left;
        // The gradient runs diagonally from the top-left to the bottom-right corner.
        Background = new System.Windows.Media.LinearGradientBrush(
            (Color)System.Windows.Media.ColorConverter.ConvertFromString("#7C3AED"),
            (Color)System.Windows.Media.ColorConverter.ConvertFromString("#2457D6"),
            new Point(0, 0), new Point(1, 1));
        ToolTip = Strings.Pro_Badge_Hint;
        // The hint also serves as the automation name, so screen readers announce the meaning
        // rather than the short badge text.
        System.Windows.Automation.AutomationProperties.SetName(this, Strings.Pro_Badge_Hint);
    }
}
