namespace App.Core.Domain;

/// <summary>
/// A member of the team who can be assigned to appointments.
/// </summary>
public sealed class TeamMember : Entity
{
    public string Name { get; set; } = "";
    public int ColorIndex { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Initials for the calendar: first and last name's first letters, or the first two letters of a single name.</summary>
    public string Initials
    {
        get
        {
            // RemoveEmptyEntries keeps doubled or leading spaces from producing empty parts, so
            // the indexing below always finds a first character.
            var parts = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Example: "Anna Maria Berg" gives "AB", a single name "Jo" gives "JO", and a blank
            // name gives "?".
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
                _ => $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}",
            };
        }
    }
}
