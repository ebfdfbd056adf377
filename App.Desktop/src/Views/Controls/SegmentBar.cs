using System.Windows;
using System.Windows.Media;

namespace App.Desktop.Views.Controls;

/// <summary>
/// One cost segment: a value and the resource key of its color. Equatable
/// records so two segments with the same value and key compare by content.
/// </summary>
public sealed record BarSegment(decimal Value, string ColorKey);

/// <summary>
/// A segmented horizontal proportion bar: one rounded track, one segment per
/// positive value, in display order, each sized by its share of the total.
/// </summary>
public sealed class SegmentBar : FrameworkElement
{
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register(nameof(Segments), typeof(IReadOnlyList<BarSegment>), typeof(SegmentBar),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public SegmentBar()
    {
        Height = 14;
        // A resource set later (template or merged dictionary ordering) forces a
        // repaint instead of leaving a blank track until something else redraws.
        Loaded += (_, _) => InvalidateVisual();
    }

    public IReadOnlyList<BarSegment>? Segments
    {
        get => (IReadOnlyList<BarSegment>?)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        var radius = height / 2;
        // If the track resource is missing, the bar still draws a grey track.
        if (TryFindResource("Brand.Brush.TableHeader") is not Brush track)
        {
            track = Brushes.LightGray;
        }
        // The track is drawn first, so with no positive values an empty rounded bar remains
        // visible.
        dc.DrawRoundedRectangle(track, null, new Rect(0, 0, width, height), radius, radius);

        // Zero and negative values are dropped before the total is computed, so they never take
        // space.
        var segments = (Segments ?? Array.Empty<BarSegment>()).Where(s => s.Value > 0).ToList();
        var total = segments.Sum(s => s.Value);
        if (total <= 0 || width <= 0)
        {
            return;
        }

        // Segments end on a sliver of track gap so adjacent hues never touch,
        // and the whole row clips to the track's rounded ends.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height), radius, radius));
        double x = 0;
        foreach (var segment in segments)
        {
            // Each span is its share of the width. Values 1 and 3 on 200 units give spans of 50
            // and 150.
            var span = (double)(segment.Value / total) * width;
            // A missing colour key falls back to SteelBlue instead of failing.
            var color = TryFindResource(segment.ColorKey) as Brush ?? Brushes.SteelBlue;
            dc.DrawRectangle(color, null,
                new Rect(x, 0, Math.Max(0, span - (segment == segments[^1] ? 0 : 2)), height));
            x += span;
        }
        dc.Pop();
    }
}
