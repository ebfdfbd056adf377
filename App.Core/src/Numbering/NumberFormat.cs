using System.Globalization;
using System.Text.RegularExpressions;

namespace App.Core.Numbering;

/// <summary>
/// The placeholder syntax of numbering formats, and the correct way to format a counter.
/// </summary>
public static partial class NumberFormat
{
    /// <summary>
    /// Enough headroom for any real format — and keeps a pasted essay out of the field.
    /// </summary>
    public const int MaxLength = 40;

    /// <summary>
    /// Group 1 captures the run of '#', and its length becomes the zero-padding width.
    /// </summary>
    [GeneratedRegex(@"\{(#+)\}")]
    private static partial Regex CounterToken();

    /// <summary>
    /// Matches any brace span, so misspelled placeholders such as {YYY} are caught instead of being
    /// copied into numbers as literal text.
    /// </summary>
    [GeneratedRegex(@"\{[^}]*\}")]
    private static partial Regex AnyToken();

    /// <summary>
    /// True for a usable format.
    /// </summary>
    public static bool IsValid(string format) => Validate(format) is null;

    /// <summary>
    /// Null when usable, otherwise a sentence saying what is wrong.
    /// </summary>
    public static string? Validate(string format)
    {
        // Whitespace-only formats are rejected here before the length check runs.
        if (string.IsNullOrWhiteSpace(format)) return Resources.Messages.NumberFormat_Empty;
        if (format.Length > MaxLength) return string.Format(Resources.Messages.NumberFormat_TooLong, MaxLength);

        // Exactly one counter — more would make the series stop meaning one thing.
        if (CounterToken().Matches(format).Count != 1) return Resources.Messages.NumberFormat_NeedsOneCounter;

        // Only the first unknown placeholder is reported, so the user fixes one at a time.
        string? unknown = null;
        foreach (Match match in AnyToken().Matches(format))
        {
            var value = match.Value;
            // Counter tokens of any '#' count also pass this check, as long as the counter is the
            // whole span; their count was already enforced above.
            if (value is not ("{YYYY}" or "{YY}" or "{MM}") && CounterToken().Match(value).Value != value)
            {
                unknown = string.Format(Resources.Messages.NumberFormat_UnknownPlaceholder, value);
                break;
            }
        }
        if (unknown is not null) return unknown;

        // Characters that are not allowed in file names are rejected.
        if (format.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            return Resources.Messages.NumberFormat_InvalidCharacters;

        return null;
    }

    /// <summary>
    /// Formats counter <paramref name="value"/> of a document dated <paramref name="date"/>.
    /// </summary>
    /// <remarks>
    /// Zero-padding: the counter is written with at least as many digits as the
    /// token has '#', padded with zeros — 101 under {YYYY}-{#####} is 2026-00101.
    /// A counter with more digits than '#' is written in full, never cut.
    /// </remarks>
    public static string Format(string format, long value, DateOnly date)
    {
        // Validating again here means a bad format throws instead of producing a malformed number.
        if (Validate(format) is { } problem) throw new ArgumentException(problem, nameof(format));
        // A negative value would pad as "0-5" under {###}, so it is refused.
        ArgumentOutOfRangeException.ThrowIfNegative(value);

        // {YY} keeps two digits, so the year 2005 gives "05". Invariant culture keeps the digits
        // ASCII whatever the user's locale.
        var base_ = format
            .Replace("{YYYY}", date.Year.ToString("0000", CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{YY}",   (date.Year % 100).ToString("00", CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{MM}",   date.Month.ToString("00", CultureInfo.InvariantCulture), StringComparison.Ordinal);

        // Under {###}, 7 gives "007" and 12345 gives "12345".
        return CounterToken().Replace(base_, m => value.ToString(CultureInfo.InvariantCulture).PadLeft(m.Groups[1].Length, '0'));
    }
}
