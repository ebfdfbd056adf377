/*
 * Tests NumberFormat (placeholder expansion and validation), NumberRange allocation with a yearly
 * restart, and NumberRangeValidator, which guards changes to a range.
 */
using App.Core.Domain;
using App.Core.Numbering;
using App.Core.Resources;
using App.Core.Validation;

namespace App.Tests.Core;

public class NumberingTests
{
    /// <summary>
    /// {YYYY} and {YY} insert the year, {MM} the month, and a run of # is a zero-padded counter. A
    /// value wider than the padding is kept whole (12345 with {###}).
    /// </summary>
    [Theory]
    [InlineData("{YYYY}-{#####}", 101, 2026, 3, "2026-00101")]
    [InlineData("RE{YY}{MM}-{###}", 7, 2005, 3, "RE0503-007")]
    [InlineData("{###}", 12345, 2026, 1, "12345")]
    public void Format_fills_date_and_pads_the_counter(string format, long value, int year, int month, string expected)
        => Assert.Equal(expected, NumberFormat.Format(format, value, new DateOnly(year, month, 1)));

    [Fact]
    public void Bad_formats_are_named_and_refused()
    {
        // Validate returns a message or null. Exactly one counter is required, an unclosed brace
        // is reported together with the text up to the next closing brace, "/" is refused, and so
        // is an overlong format.
        Assert.Equal(Messages.NumberFormat_Empty, NumberFormat.Validate(" "));
        Assert.Equal(Messages.NumberFormat_NeedsOneCounter, NumberFormat.Validate("{#}-{##}"));
        Assert.Equal(Messages.NumberFormat_NeedsOneCounter, NumberFormat.Validate("RE-{YYYY}"));
        Assert.Equal(string.Format(Messages.NumberFormat_UnknownPlaceholder, "{YYY}"), NumberFormat.Validate("{YYY}-{#}"));
        Assert.Equal(string.Format(Messages.NumberFormat_UnknownPlaceholder, "{YYYY-{####}"), NumberFormat.Validate("AN-{YYYY-{####}"));
        Assert.Equal(Messages.NumberFormat_InvalidCharacters, NumberFormat.Validate("RE/{#}"));
        Assert.NotNull(NumberFormat.Validate(new string('A', 40) + "{#}"));
        // Format throws instead of returning a message: an unknown placeholder gives
        // ArgumentException and a negative counter gives ArgumentOutOfRangeException.
        Assert.Throws<ArgumentException>(() => NumberFormat.Format("{YYY}", 1, default));
        Assert.Throws<ArgumentOutOfRangeException>(() => NumberFormat.Format("{###}", -5, default));
    }

    [Fact]
    public void Range_counts_on_and_restarts_in_a_later_year_only()
    {
        var range = new NumberRange { Format = "{YYYY}-{###}", ResetYearly = true };

        // Peek shows the next number without using it up. A back-dated allocation in 2024
        // continues at 3 and leaves LastAllocationYear at 2025. Only a later year (2026) restarts
        // the counter at 1, leaving NextValue at 2.
        Assert.Equal("2025-001", range.Allocate(new DateOnly(2025, 5, 1)));
        Assert.Equal("2025-002", range.Allocate(new DateOnly(2025, 6, 1)));
        Assert.Equal("2026-001", range.Peek(new DateOnly(2026, 1, 2)));
        Assert.Equal("2024-003", range.Allocate(new DateOnly(2024, 12, 31)));   // back-dated: counts on
        Assert.Equal(2025, range.LastAllocationYear);
        Assert.Equal("2026-001", range.Allocate(new DateOnly(2026, 1, 2)));
        Assert.Equal(2, range.NextValue);
    }

    [Fact]
    public void Range_change_may_not_go_back_below_numbers_given_out()
    {
        // NextValue 10 means numbers up to 9 have been given out. Going down to 5 is refused with
        // a message naming 9. An empty format together with 0 reports Format and then NextValue.
        var range = new NumberRange { NextValue = 10 };

        Assert.Empty(NumberRangeValidator.ValidateChange(range, "{####}", 10));
        Assert.Equal(string.Format(Messages.NumberRange_NotLower, 9),
            Assert.Single(NumberRangeValidator.ValidateChange(range, "{####}", 5)).Message);
        Assert.Equal(["Format", "NextValue"],
            NumberRangeValidator.ValidateChange(range, "", 0).Select(e => e.Field));
    }
}
