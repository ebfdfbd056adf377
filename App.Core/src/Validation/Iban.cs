using System.Numerics;
using App.Core.Resources;

namespace App.Core.Validation;

/// <summary>IBAN: normalising, checking (ISO 13616, mod 97) and display in groups of four.</summary>
public static class Iban
{
    public static string Normalize(string? iban) => Identifiers.Compact(iban);

    public static bool IsValid(string? iban) => Validate(iban) is null;

    /// <summary>The message for the first failed check, or null for a valid IBAN.</summary>
    public static string? Validate(string? iban)
    {
        var value = Normalize(iban);
        if (value.Length == 0) return Messages.Iban_Empty;
        if (value.Length < 15 || value.Length > 34 || !char.IsAsciiLetterUpper(value[0]) || !char.IsAsciiLetterUpper(value[1])
            || !char.IsAsciiDigit(value[2]) || !char.IsAsciiDigit(value[3]) || !value.All(char.IsAsciiLetterOrDigit))
            return Messages.Iban_Format;
        // German IBANs have exactly 22 characters.
        if (value.StartsWith("DE", StringComparison.Ordinal) && value.Length != 22) return Messages.Iban_Length;
        var digits = string.Concat((value[4..] + value[..4]).Select(c => char.IsAsciiDigit(c) ? c.ToString() : (c - 'A' + 10).ToString()));
        return BigInteger.Parse(digits) % 97 == 1 ? null : Messages.Iban_Checksum;
    }

    /// <summary>Groups of four, e.g. "DE89 3704 0044 0532 0130 00".</summary>
    public static string Format(string? iban)
        => string.Join(" ", Normalize(iban).Chunk(4).Select(group => new string(group)));
}
