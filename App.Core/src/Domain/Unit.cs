namespace App.Core.Domain;

/// <summary>
/// A unit as used in price list entries and on document lines.
/// The display name is what documents print; the code is the UN/ECE 20/21 code.
/// </summary>
public sealed class Unit : Entity
{
    public string Name { get; set; } = "";

    /// <summary>UN/ECE 20/21 code, for example C62 (piece) or HUR (hour).</summary>
    public string Code { get; set; } = "";

    /// <summary>
    /// Marks units the program itself supplies, as opposed to ones the user created.
    /// </summary>
    public bool IsSystem { get; set; }
    public int SortOrder { get; set; }
}
