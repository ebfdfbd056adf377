using System.Globalization;

namespace App.Export.Import;

/// <summary>Reads numbers as a German sheet writes them: "67,50", "1.234,56", "19 %", "12,00 €".
/// Without a comma a point followed by groups of three digits separates thousands ("1.234"),
/// otherwise it is the decimal point ("0.19").</summary>
public static class GermanNumber
{
    public static bool TryParse(ImportCell cell, out decimal value)
    {
        if (cell.Number is { } number)
        {
            value = number;
            return true;
        }
        return TryParse(cell.Text, out value);
    }

    public static bool TryParse(string? text, out decimal value)
    {
        var cleaned = (text ?? "").Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
            .Replace("%", "").Replace(" ", "").Replace("\u00A0", "").Trim();
        if (cleaned.Contains(','))
            cleaned = cleaned.Replace(".", "").Replace(',', '.');
        else if (cleaned.Count(c => c == '.') > 1 || (cleaned.IndexOf('.') is var dot and >= 0 && cleaned.Length - dot - 1 == 3))
            cleaned = cleaned.Replace(".", "");
        return decimal.TryParse(cleaned, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value);
    }
}
