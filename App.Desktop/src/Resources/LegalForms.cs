namespace App.Desktop.Resources;

/// <summary>
/// The list of company legal forms.
/// </summary>
public static class LegalForms
{
    /// <summary>
    /// The legal forms, read from the semicolon-separated resource string.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        Strings.Company_LegalForms.Split(';');
}
