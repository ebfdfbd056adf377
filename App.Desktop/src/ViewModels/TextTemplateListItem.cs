using App.Core.Domain;

namespace App.Desktop.ViewModels;

/// <summary>
/// Item for the template list.
/// <see cref="Display"/> appends ★ when the template is the default.
/// </summary>
public sealed record TextTemplateListItem(TextTemplate Template, string AreaLabel)
{
    public TextTemplate Template { get; init; } = Template;

    public string AreaLabel { get; init; } = AreaLabel;

    /// <summary>
    /// The star is recomputed on each read, so it follows Template.IsDefault, but the list
    /// refreshes only if the item is re-raised.
    /// </summary>
    public string Display =>
        Template.IsDefault ? $"{Template.Name} ★" : Template.Name;

    /// <summary>
    /// Controls that fall back to ToString show the same starred text as Display.
    /// </summary>
    public override string ToString() => Display;
}
