namespace App.Desktop.Resources;

/// <summary>
/// The list of customer salutations.
/// </summary>
public static class Salutations
{
    /// <summary>
    /// The salutations, read from the semicolon-separated resource string.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        Strings.Customer_Salutations.Split(';');
}
