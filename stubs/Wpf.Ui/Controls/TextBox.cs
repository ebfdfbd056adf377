// Stand-in for Wpf.Ui's TextBox: a plain WPF TextBox that draws its PlaceholderText in an adorner while it is empty.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata(null, (d, _) => ((TextBox)d)._placeholder?.InvalidateVisual()));

    private PlaceholderAdorner? _placeholder;

    public TextBox()
    {
        Loaded += (_, _) =>
        {
            if (_placeholder is null && AdornerLayer.GetAdornerLayer(this) is { } layer)
            {
                _placeholder = new PlaceholderAdorner(this);
                layer.Add(_placeholder);
            }
        };
        TextChanged += (_, _) => _placeholder?.InvalidateVisual();
    }

    public string? PlaceholderText
    {
        get => (string?)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    private sealed class PlaceholderAdorner : Adorner
    {
        private readonly TextBox box;

        public PlaceholderAdorner(TextBox box) : base(box)
        {
            this.box = box;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext context)
        {
            if (!string.IsNullOrEmpty(box.Text) || string.IsNullOrEmpty(box.PlaceholderText))
            {
                return;
            }

            var text = new FormattedText(box.PlaceholderText, CultureInfo.CurrentCulture, box.FlowDirection,
                new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch), box.FontSize,
                Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var left = box.BorderThickness.Left + box.Padding.Left + 3;
            context.DrawText(text, new Point(left, Math.Max(0, (box.ActualHeight - text.Height) / 2)));
        }
    }
}
