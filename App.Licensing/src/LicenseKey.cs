namespace App.Licensing;

/// <summary>The licence key as the user types it.</summary>
public static class LicenseKey
{
    /// <summary>
    /// Drops spaces and dashes, upper-cases and regroups into blocks of four
    /// ("abcd efgh-ijkl mnop" → "ABCD-EFGH-IJKL-MNOP"). Null when the key is not 16 to 64
    /// letters and digits.
    /// </summary>
    public static string? Normalize(string? input)
    {
        var plain = new string((input ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray())
            .ToUpperInvariant();
        if (plain.Length is < 16 or > 64 || !plain.All(char.IsAsciiLetterOrDigit))
        {
            return null;
        }

        return string.Join('-', plain.Chunk(4).Select(block => new string(block)));
    }
}
