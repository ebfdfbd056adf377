// Stand-in for Wpf.Ui's Button: a plain WPF Button whose Appearance "Primary" paints it in the accent brushes.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>Look of a button.</summary>
public enum ControlAppearance { Secondary, Primary }

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private void ApplyAppearance()
    {
        // Changing Appearance replaces or clears any Background and Foreground set on the button,
        // whereas in Wpf.Ui colours set on the button win over Appearance.
        if (Appearance == ControlAppearance.Primary)
        {
            SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
            SetResourceReference(ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
        }
        else
        {
            ClearValue(BackgroundProperty);
            ClearValue(ForegroundProperty);
        }
    }
}
