namespace App.Core.Domain;

/// <summary>
/// A stored text snippet the user can pull into a document — the subject line,
/// the intro at the top of an offer, the closing.
/// </summary>
public sealed class TextTemplate : Entity
{
    public string Name { get; set; } = "";
    public TextTemplateArea Area { get; set; }
    /// <summary>
    /// Area decides which document section offers this template.
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>The one preselected for its area when the user creates a document.</summary>
    public bool IsDefault { get; set; }
}
