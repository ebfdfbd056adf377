using System.IO;
using System.Text.RegularExpressions;
using App.Documents;

namespace App.Desktop.ViewModels;

/// <summary>
/// The handbook shipped inside the program (Help/Handbuch.md and its images, embedded as
/// "App.Desktop.Help.*") and the small Markdown splitter it needs: headings, paragraphs, bullet
/// and numbered items, images and **bold** runs.
/// </summary>
public static partial class HelpContent
{
    private const string Prefix = "App.Desktop.Help.";

    /// <summary>The handbook's blocks, or null when the handbook is not in the program.</summary>
    public static IReadOnlyList<MarkdownBlock>? Handbook() =>
        Resource("Handbuch.md") is { } bytes ? Parse(System.Text.Encoding.UTF8.GetString(bytes)) : null;

    /// <summary>The bytes of an image the handbook names, or null when there is none.</summary>
    public static byte[]? Image(string source) => Resource(Path.GetFileName(source));

    private static byte[]? Resource(string name)
    {
        using var stream = typeof(HelpContent).Assembly.GetManifestResourceStream(Prefix + name);
        if (stream is null) return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>Splits Markdown text into blocks; lines that follow each other form one paragraph.</summary>
    public static IReadOnlyList<MarkdownBlock> Parse(string markdown)
    {
        var blocks = new List<MarkdownBlock>();
        var paragraph = new List<string>();
        void EndParagraph()
        {
            if (paragraph.Count > 0) blocks.Add(new(MarkdownBlockKind.Paragraph, Runs(string.Join(" ", paragraph))));
            paragraph.Clear();
        }

        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.Trim();
            Match match;
            if (line.Length == 0)
            {
                EndParagraph();
            }
            else if ((match = HeadingPattern().Match(line)).Success)
            {
                EndParagraph();
                blocks.Add(new(MarkdownBlockKind.Heading, Runs(match.Groups[2].Value), match.Groups[1].Length));
            }
            else if ((match = ImagePattern().Match(line)).Success)
            {
                EndParagraph();
                blocks.Add(new(MarkdownBlockKind.Image, Runs(match.Groups[1].Value), Source: match.Groups[2].Value));
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                EndParagraph();
                blocks.Add(new(MarkdownBlockKind.Bullet, Runs(line[2..].Trim())));
            }
            else if ((match = NumberedPattern().Match(line)).Success)
            {
                EndParagraph();
                blocks.Add(new(MarkdownBlockKind.Numbered, Runs(match.Groups[2].Value), int.Parse(match.Groups[1].Value)));
            }
            else
            {
                paragraph.Add(line);
            }
        }
        EndParagraph();
        return blocks;
    }

    /// <summary>Text between pairs of ** is bold; an unpaired ** stays as written.</summary>
    private static IReadOnlyList<MarkdownRun> Runs(string text)
    {
        var parts = text.Split("**");
        if (parts.Length % 2 == 0) return [new MarkdownRun(text)];
        return [.. parts.Select((part, i) => new MarkdownRun(part, Bold: i % 2 == 1)).Where(r => r.Text.Length > 0)];
    }

    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
    private static partial Regex HeadingPattern();

    [GeneratedRegex(@"^!\[(.*)\]\((.*)\)$")]
    private static partial Regex ImagePattern();

    [GeneratedRegex(@"^(\d+)\.\s+(.*)$")]
    private static partial Regex NumberedPattern();
}
