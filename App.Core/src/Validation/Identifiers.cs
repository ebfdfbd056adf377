using System.Text.RegularExpressions;
using App.Core.Resources;

namespace App.Core.Validation;

/// BIC-, USt-Id-, Steuernummer-, E-Mail- und PLZ-Prüfung.
public static partial class Identifiers
{
    /// Alle Leerzeichen entfernen, in Großbuchstaben.
    public static string Compact(string? value)
        => new string((value ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    [GeneratedRegex("^[A-Z]{4}[A-Z]{2}[A-Z0-9]{2}([A-Z0-9]{3})?$")]
    private static partial Regex BicPattern();

    public static string? ValidateBic(string? bic)
        => BicPattern().IsMatch(Compact(bic)) ? null : Messages.Bic_Format;

    /// Ländercode + Kennung, 4-14 Zeichen insgesamt.
    [GeneratedRegex("^[A-Z]{2}[A-Z0-9+*]{2,12}$")]
    private static partial Regex EuVatIdPattern();

    /// Deutsche USt-IdNr.: DE + 9 Ziffern mit Prüfziffer; sonst nur das EU-Format.
    public static string? ValidateVatId(string? vatId)
    {
        var value = Compact(vatId);
        // A "DE" prefix always takes the strict German path and is never judged by the broader EU
        // pattern.
        if (value.StartsWith("DE", StringComparison.Ordinal))
        {
            var digits = value[2..];
            // Exactly nine ASCII digits are required, and a leading zero is rejected.
            if (digits.Length != 9 || !digits.All(char.IsAsciiDigit) || digits[0] == '0')
                return Messages.VatId_FormatDe;
            // Subtracting '0' turns the ninth character into its digit value before comparing it
            // with the check digit.
            return GermanVatIdCheckDigit(digits[..8]) != digits[8] - '0'
                ? Messages.VatId_Checksum : null;
        }
        return EuVatIdPattern().IsMatch(value) ? null : Messages.VatId_Format;
    }

    /// 10-13 Ziffern; Leerzeichen, Bindestrich und Schrägstrich sind zulässig.
    public static string? ValidateTaxNumber(string? taxNumber)
    {
        var value = (taxNumber ?? "").Trim();
        // Separators may appear anywhere in the trimmed value. Empty or null input has zero digits
        // and fails the count check.
        if (value.Any(c => !char.IsAsciiDigit(c) && c is not (' ' or '-' or '/')))
            return Messages.TaxNumber_Format;
        var digitCount = value.Count(char.IsAsciiDigit);
        return digitCount is >= 10 and <= 13 ? null : Messages.TaxNumber_Format;
    }

    /// Nur die Abwehr offensichtlicher Irrtümer: leer, Leerzeichen,
    /// kein @ oder kein Punkt in der Domain.
    [GeneratedRegex("^[^\\s@]+@[^\\s@]+\\.[^\\s@]{2,}$")]
    private static partial Regex EmailPattern();

    public static string? ValidateEmail(string? email)
        => EmailPattern().IsMatch((email ?? "").Trim()) ? null : Messages.Email_Format;

    /// In Deutschland fünf Ziffern, sonst nur grob (1-10 Zeichen).
    public static string? ValidatePostalCode(string? postalCode, string? countryCode)
    {
        var value = (postalCode ?? "").Trim();
        // A null country code counts as Germany, so addresses without a country get the five-digit
        // rule.
        if (string.Equals(countryCode ?? "DE", "DE", StringComparison.OrdinalIgnoreCase))
            return value.Length == 5 && value.All(char.IsAsciiDigit) ? null : Messages.PostalCode_FormatDe;
        // Outside Germany only the length is checked, and any character is allowed.
        return value.Length is >= 1 and <= 10 ? null : Messages.PostalCode_Format;
    }

    /// Prüfziffer der deutschen UstID (amtliches Verfahren): Produktsumme, bei Rest 0 auf 10 runden.
    private static int GermanVatIdCheckDigit(string firstEight)
    {
        var product = 10;
        foreach (var c in firstEight)
        {
            // A digit sum of zero becomes 10, which keeps the running product from ever reaching
            // zero.
            var sum = (c - '0' + product) % 10;
            if (sum == 0) sum = 10;
            product = sum * 2 % 11;
        }
        // Product ends between 1 and 10, so check is 1 to 10. A result of 10 maps to 0. Example:
        // after a digit 1, sum (1+10)%10 = 1 and product 1*2%11 = 2.
        var check = 11 - product;
        return check == 10 ? 0 : check;
    }
}
