/*
 * Builds a vertical document from a list of Markdown blocks, with a table of contents on top.
 * Setting Blocks runs the change callback, which calls Build. Build clears the panel, adds a wrap
 * panel for the contents, then adds the element Create makes for each block. Create picks a layout
 * by block kind, and Text turns a block's runs into a wrapping text block. ImageLoader is read
 * only during Build, so it must be set before Blocks for images to appear.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using App.Documents;

namespace App.Desktop.Views.Controls;

/// <summary>
/// Renders a document from structured Markdown blocks, preceded by a table of
/// contents that scrolls to each second-level heading.
/// </summary>
public sealed class MarkdownView : StackPanel
{
    /// <summary>
    /// Loads image bytes for a markdown block source. Supplied by the host.
    /// </summary>
    public Func<string, byte[]?>? ImageLoader { get; set; }

    /// <summary>
    /// The callback rebuilds every child on each change. Assigning the same list instance again
    /// raises no change, so edits made inside an existing list are not shown.
    /// </summary>
    public static readonly DependencyProperty BlocksProperty =
        DependencyProperty.Register(nameof(Blocks), typeof(IReadOnlyList<MarkdownBlock>), typeof(MarkdownView),
            new PropertyMetadata(null, (d, _) =>
            {
                ((MarkdownView)d).Build();
            }));

    public IReadOnlyList<MarkdownBlock>? Blocks
    {
        get => (IReadOnlyList<MarkdownBlock>?)GetValue(BlocksProperty);
        set => SetValue(BlocksProperty, value);
    }

    private void Build()
    {
        // Clearing first makes each rebuild replace the old content, contents links included. A
        // null Blocks leaves the panel empty.
        Children.Clear();
        if (Blocks == null)
        {
            return;
        }

        // Table of contents: clickable second-level headings (Article N).
        var toc = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
        // The contents panel is added before any block so it always comes first. It stays in
        // place, empty, when there is no level-2 heading.
        Children.Add(toc);
        foreach (var block in Blocks)
        {
            var element = Create(block);
            // Create returns null only for an image it cannot load, and that block is dropped.
            // Headings always yield an element, so every level-2 heading gets a link.
            if (element != null)
            {
                Children.Add(element);
                if (block.Kind == MarkdownBlockKind.Heading && block.Level == 2)
                {
                    var link = new Hyperlink(new Run(block.PlainText));
                    // The lambda captures this iteration's element. The 400-unit-tall rect asks
                    // the scroll host to show the heading together with the text below it.
                    link.Click += (_, _) => element.BringIntoView(new Rect(0, 0, 1, 400));
                    toc.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 0, 20, 6) });
                }
            }
        }
    }

    private FrameworkElement? Create(MarkdownBlock block)
    {
        switch (block.Kind)
        {
            case MarkdownBlockKind.Heading:
                // Only level 1 has no top gap. Every other level gets 20 units of space above it.
                var heading = Text(block, new Thickness(0, block.Level == 1 ? 0 : 20, 0, 6));
                heading.FontWeight = FontWeights.SemiBold;
                // Any level other than 1 or 2 falls to the 16-point size and to automation Level3.
                heading.FontSize = block.Level switch { 1 => 24, 2 => 19, _ => 16 };
                System.Windows.Automation.AutomationProperties.SetHeadingLevel(
                    heading,
                    block.Level switch
                    {
                        1 => System.Windows.Automation.AutomationHeadingLevel.Level1,
                        2 => System.Windows.Automation.AutomationHeadingLevel.Level2,
                        _ => System.Windows.Automation.AutomationHeadingLevel.Level3,
                    });
                return heading;

            case MarkdownBlockKind.Bullet:
            case MarkdownBlockKind.Numbered:
                var row = new DockPanel { Margin = new Thickness(8, 0, 0, 4) };
                // For a numbered item the Level field holds the number shown, so Level 3 renders
                // as "3.".
                var bullet = new TextBlock
                {
                    Text = block.Kind == MarkdownBlockKind.Bullet ? "•" : $"{block.Level}.",
                    Width = 24,
                };
                DockPanel.SetDock(bullet, Dock.Left);
                row.Children.Add(bullet);
                // The text is added last and so fills the width left over by the 24-unit marker.
                row.Children.Add(Text(block, new Thickness(0)));
                return row;

            case MarkdownBlockKind.Image:
                // A missing source, a missing loader, or a loader that returns null yields null,
                // and Build then skips the block.
                if (block.Source == null || ImageLoader?.Invoke(block.Source) is not { } bytes)
                {
                    return null;
                }
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the bitmap does not depend on
                // the memory stream afterwards.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(bytes);
                bitmap.EndInit();
                var image = new System.Windows.Controls.Image
                {
                    Source = bitmap,
                    MaxWidth = 900,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                System.Windows.Automation.AutomationProperties.SetName(image, block.PlainText);
                // The border brush is looked up once, at build time. FindResource throws if the
                // key cannot be resolved.
                return new Border
                {
                    Child = image,
                    Margin = new Thickness(0, 6, 0, 12),
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    BorderBrush = (System.Windows.Media.Brush)FindResource("Brand.Brush.Border"),
                };

            default:
                return Text(block, new Thickness(0, 0, 0, 8));
        }
    }

    /// <summary>
    /// Each run becomes one Run, and bold runs are drawn SemiBold. MaxWidth 860 keeps text lines
    /// shorter than the 900 image limit.
    /// </summary>
    private static TextBlock Text(MarkdownBlock block, Thickness margin)
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = margin,
            MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        foreach (var run in block.Runs)
        {
            text.Inlines.Add(new Run(run.Text)
            {
                FontWeight = run.Bold ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }
        return text;
    }
}
