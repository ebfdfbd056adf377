using System.Globalization;
using App.Core.Documents;

namespace App.Documents;

/// <summary>
/// Number/date formatting for the documents and their placeholder
/// substitutions. Monetary amounts get two decimals (currency); the per-unit
/// price keeps up to four.
/// </summary>
internal static class Fmt
{
    private static readonly CultureInfo De = DocumentPlaceholders.DocumentCulture;

    /// <summary>
    /// The literal € and space follow the number, so 1234.5 renders as "1.234,50 €" with German
    /// group and decimal separators.
    /// </summary>
    public static string Money(decimal value) => value.ToString("#,##0.00 €", De);

    /// <summary>
    /// Two decimals are always shown and up to two more only when nonzero: 0.12345 gives "0,1235
    /// €".
    /// </summary>
    public static string UnitPrice(decimal value) => value.ToString("#,##0.00## €", De);

    public static string Quantity(decimal value) => value.ToString("#,##0.####", De);

    public static string Percent(decimal value) => value.ToString("0.##", De) + " %";

    public static string Date(DateOnly value) => value.ToString("dd.MM.yyyy", De);

    /// <summary>
    /// Placeholder values use the document culture, never the thread culture.
    /// </summary>
    public static string Format(string template, params object[] args)
        => string.Format(De, template, args);
}
