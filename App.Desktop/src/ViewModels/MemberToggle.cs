/*
 * Wraps a team member for a checkbox list, passing through its name and initials, mapping its
 * color index to a color string, and adding an observable checked flag.
 */
using App.Core;
using App.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>
/// A team member with a selectable checkbox.
/// </summary>
public sealed partial class MemberToggle : ObservableObject
{
    public MemberToggle(TeamMember member) => Member = member;

    public TeamMember Member { get; }
    public string Name => Member.Name;
    public string Initials => Member.Initials;
    public string Color => CalendarColors.Member(Member.ColorIndex);

    /// <summary>
    /// The toolkit's generator implements this partial property so that setting it raises change
    /// notifications for bound checkboxes.
    /// </summary>
    [ObservableProperty]
    public partial bool IsChecked { get; set; }

    /// <summary>
    /// Controls that render items as text show the member's name.
    /// </summary>
    public override string ToString() => Name;
}
