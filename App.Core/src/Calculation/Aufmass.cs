/*
 * Sums take-off rows into one rounded quantity and renders them as document text. Both Total and
 * Text drop empty rows, and deducted rows count negative through their Result. The closing sum
 * line reuses Total on the already filtered rows.
 */
using System.Globalization;
using System.Text;
using App.Core.Documents;
using App.Core.Resources;

namespace App.Core.Calculation;

/// <summary>Quantity take-off: rows of counted dimensions summed to one
/// quantity, rounded to three decimal places.</summary>
public static class Aufmass
{
    public const int Decimals = 3;

    public static decimal Total(IEnumerable<AufmassRow> rows) =>
        Math.Round(rows.Where(r => !r.IsEmpty).Sum(r => r.Result), Decimals, MidpointRounding.AwayFromZero);

    /// <summary>The take-off as it goes into a document.</summary>
    public static string Text(IEnumerable<AufmassRow> rows, string unit)
    {
        var culture = DocumentPlaceholders.DocumentCulture;
        var sources = rows.Where(r => !r.IsEmpty).ToList();
        var sb = new StringBuilder(DocumentTexts.Aufmass_Title);
        foreach (var r in sources)
        {
            var parts = new List<string>();
            // The count is printed only when it differs from 1 or stands alone. Count 1 with
            // Length 2.5 gives "2.50 = 2.50", and Count 3 with no dimensions gives "3.00 = 3.00".
            if (r.Count != 1 || (r.Length is null && r.Width is null && r.Height is null))
                parts.Add(Number(r.Count, culture));
            parts.AddRange(new[] { r.Length, r.Width, r.Height }.OfType<decimal>().Select(d => Number(d, culture)));
            var label = string.IsNullOrWhiteSpace(r.Label) ? "" : r.Label.Trim() + ": ";
            var deduct = r.Deduct ? $"{DocumentTexts.Aufmass_Deduct} " : "";
            sb.Append('\n').Append(deduct).Append(label).Append(string.Join(" × ", parts))
                .Append(" = ").Append(Number(r.Result, culture));
        }
        // TrimEnd removes the trailing whitespace that a null or empty unit would leave.
        sb.Append('\n').Append(string.Format(culture, DocumentTexts.Aufmass_Sum, Number(Total(sources), culture), unit ?? "").TrimEnd());
        return sb.ToString();
    }

    /// <summary>
    /// Rounds first, then shows two or three decimals, so 0.1235 becomes 0.124 and 2 becomes 2.00,
    /// with separators set by the culture. Negative values get the typographic minus sign.
    /// </summary>
    private static string Number(decimal value, CultureInfo culture) =>
        Math.Round(value, Decimals, MidpointRounding.AwayFromZero).ToString("#,##0.00#", culture).Replace("-", "−");
}
