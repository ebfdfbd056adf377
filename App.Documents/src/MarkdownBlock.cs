namespace App.Documents;

/// <summary>
/// One block of a Markdown text: a heading (Level 1–3), paragraph, list item (Level is the
/// number of a numbered item) or image (Source is the image path, the runs its alt text).
/// </summary>
public sealed record MarkdownBlock(MarkdownBlockKind Kind, IReadOnlyList<MarkdownRun> Runs, int Level = 0, string? Source = null)
{
    /// <summary>The block's text without formatting.</summary>
    public string PlainText => string.Concat(Runs.Select(r => r.Text));
}

/// <summary>A piece of a block's text with its formatting.</summary>
public sealed record MarkdownRun(string Text, bool Bold = false);
