using System.Globalization;

namespace App.Desktop.ViewModels;

/// <summary>Formatting for projects: amounts and status.</summary>
internal static class ProjectTexts
{
    /// <summary>Culture of the amounts: the user's.</summary>
    public static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// The euro sign is literal in the format, so it appears whatever the culture; only separators
    /// follow Culture, e.g. 1234.5 gives "1.234,50 €" in German.
    /// </summary>
    public static string Money(decimal value) => value.ToString("#,##0.00 €", Culture);
    /// <summary>
    /// Rounds to whole units, so 1234.5 shows as 1235 in the short form.
    /// </summary>
    public static string MoneyShort(decimal value) => value.ToString("#,##0 €", Culture);
    public static string Status(Core.Domain.ProjectStatus status) => Options.Label(Options.ProjectStatuses, status);
}
