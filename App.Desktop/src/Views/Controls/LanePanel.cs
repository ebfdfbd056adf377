using System.Windows;
using System.Windows.Controls;

namespace App.Desktop.Views.Controls;

/// <summary>
/// A lane packer: every child is placed once, at an assigned column and top offset, with its own height. The columns are
/// fixed rather than measured — a tile stands where it was placed, whatever the other tiles measure.
/// </summary>
public sealed class LanePanel : Panel
{
    /// <summary>Start position, in pixels, counted from the top.</summary>
    public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached(
        "Top", typeof(double), typeof(LanePanel), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));

    /// <summary>Height, in pixels, of the tile's slot.</summary>
    public static readonly DependencyProperty LengthProperty = DependencyProperty.RegisterAttached(
        "Length", typeof(double), typeof(LanePanel), new FrameworkPropertyMetadata(30.0, FrameworkPropertyMetadataOptions.AffectsParentArrange));

    /// <summary>The column the tile stands in, counted from the left.</summary>
    public static readonly DependencyProperty LaneProperty = DependencyProperty.RegisterAttached(
        "Lane", typeof(int), typeof(LanePanel), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentArrange));

    /// <summary>How many columns the panel is divided into.</summary>
    public static readonly DependencyProperty LanesProperty = DependencyProperty.RegisterAttached(
        "Lanes", typeof(int), typeof(LanePanel), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentArrange));

    /// <summary>
    /// How many columns the tile covers — a wide tile takes its lane and the next ones. Clamped to the lanes left to the right
    /// of the tile's own.
    /// </summary>
    public static readonly DependencyProperty SpanProperty = DependencyProperty.RegisterAttached(
        "Span", typeof(int), typeof(LanePanel), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentArrange));

    /// <summary>Start position, in pixels, counted from the top (<see cref="TopProperty"/>).</summary>
    public static double GetTop(DependencyObject d) => (double)d.GetValue(TopProperty);

    /// <summary>Sets <see cref="TopProperty"/>.</summary>
    public static void SetTop(DependencyObject d, double value) => d.SetValue(TopProperty, value);

    /// <summary>Height, in pixels (<see cref="LengthProperty"/>).</summary>
    public static double GetLength(DependencyObject d) => (double)d.GetValue(LengthProperty);

    /// <summary>Sets <see cref="LengthProperty"/>.</summary>
    public static void SetLength(DependencyObject d, double value) => d.SetValue(LengthProperty, value);

    /// <summary>Column, counted from the left (<see cref="LaneProperty"/>).</summary>
    public static int GetLane(DependencyObject d) => (int)d.GetValue(LaneProperty);

    /// <summary>Sets <see cref="LaneProperty"/>.</summary>
    public static void SetLane(DependencyObject d, int value) => d.SetValue(LaneProperty, value);

    /// <summary>How many columns the panel is divided into (<see cref="LanesProperty"/>).</summary>
    public static int GetLanes(DependencyObject d) => (int)d.GetValue(LanesProperty);

    /// <summary>Sets <see cref="LanesProperty"/>.</summary>
    public static void SetLanes(DependencyObject d, int value) => d.SetValue(LanesProperty, value);

    /// <summary>How many columns the tile covers (<see cref="SpanProperty"/>).</summary>
    public static int GetSpan(DependencyObject d) => (int)d.GetValue(SpanProperty);

    /// <summary>Sets <see cref="SpanProperty"/>.</summary>
    public static void SetSpan(DependencyObject d, int value) => d.SetValue(SpanProperty, value);

    // The element whose attached values place a tile — the child itself.
    private static UIElement Source(UIElement child) => child;

    /// <summary>
    /// The span is kept between 1 and the lanes from the tile's lane to the right edge. With 3
    /// lanes, lane 2 and span 3 cover 1 lane; a lane at or past the last one still covers 1.
    /// </summary>
    private static int CoveredLanes(UIElement source, int lanes) => Math.Clamp(GetSpan(source), 1, Math.Max(1, lanes - GetLane(source)));

    protected override Size MeasureOverride(Size availableSize)
    {
        // Under infinite width, as in a horizontal scroller, the lanes are worked out over 200
        // pixels.
        var width = double.IsInfinity(availableSize.Width) ? 200.0 : availableSize.Width;

        foreach (UIElement e in InternalChildren)
        {
            var source = Source(e);
            // Every tile carries its own lane count; values below 1 are treated as 1 so the
            // division never reaches zero.
            var lanes = Math.Max(1, GetLanes(source));

            // A lane less the three pixels the tile keeps clear between neighbours, a slot less the bit that separates the rows.
            e.Measure(new Size(Math.Max(0, width / lanes * CoveredLanes(source, lanes) - 3), Math.Max(0, GetLength(source) - 2)));
        }

        // The panel asks for no height of its own under infinite height, so a parent must size it.
        return new Size(width, double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (UIElement e in InternalChildren)
        {
            var source = Source(e);
            // Measure and arrange must compute the same sizes, or tiles are arranged at a size
            // they were not measured for.
            var lanes = Math.Max(1, GetLanes(source));
            var laneWidth = finalSize.Width / lanes;

            // With width 900, 3 lanes, lane 1, span 2, top 40 and length 30, the tile lands at x
            // 301, y 41, 597 wide and 28 high. That leaves a 1-pixel margin at the top and left, 2
            // pixels at the right and 1 at the bottom.
            e.Arrange(new Rect(
                GetLane(source) * laneWidth + 1,
                GetTop(source) + 1,
                Math.Max(0, laneWidth * CoveredLanes(source, lanes) - 3),
                Math.Max(0, GetLength(source) - 2)));
        }

        // The whole given size is always taken, whether or not the tiles reach its bottom.
        return finalSize;
    }
}
