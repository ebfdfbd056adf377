/*
 * Lists the five Markdown block kinds, from headings to images.
 */
namespace App.Documents;

public enum MarkdownBlockKind
{
    Heading,
    Paragraph,
    Bullet,
    Numbered,
    Image,
}
