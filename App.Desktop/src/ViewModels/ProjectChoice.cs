namespace App.Desktop.ViewModels;

/// <summary>
/// One entry in a project picker. <see cref="Id"/> may be null for an entry that stands
/// for no project. <see cref="CustomerId"/> carries the customer the project belongs to,
/// and <see cref="SiteText"/> is the project's site address. The entry shows as its
/// <see cref="Label"/>.
/// </summary>
public sealed record ProjectChoice(
    Guid? Id,
    string Label,
    Guid? CustomerId = null,
    string? SiteText = null)
{
    /// <summary>
    /// Lists and pickers that show items via ToString, such as WPF controls with no template or
    /// display path, display the label.
    /// </summary>
    public override string ToString() => Label;
}
