/*
 * Checks DunningRules and DunningSettings: when default begins, interest rate, days and amount,
 * which reminder level is proposed and when, and how the base rate is looked up. Most cases hang
 * off an invoice due on 1 March 2026 and compare fixed expected dates and amounts.
 */
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Payments;
using static App.Tests.Core.Make;

namespace App.Tests.Core;

public class DunningTests
{
    [Theory]
    [InlineData(CustomerType.Private, "2026-03-05", "2026-03-08")]   // reminder + 3 days
    [InlineData(CustomerType.Private, "2026-03-01", null)]           // reminder on the due date does not count
    [InlineData(CustomerType.Private, null, null)]
    [InlineData(CustomerType.Business, null, "2026-04-01")]          // 31 days after due
    [InlineData(CustomerType.Business, "2026-04-20", "2026-04-01")]  // the earlier date wins
    [InlineData(CustomerType.Business, "2026-03-05", "2026-03-08")]
    public void Default_starts_after_a_late_reminder_or_a_month_for_businesses(CustomerType type, string? reminder, string? expected)
    {
        // The due date is fixed at 1 March 2026. A private customer defaults three days after a
        // reminder sent after the due date (5 → 8 March), and not at all without one. A business
        // also defaults 31 days after due (1 April), and whichever date comes first wins.
        var since = DunningRules.DefaultSince(new DateOnly(2026, 3, 1), type,
            reminder is null ? null : DateOnly.Parse(reminder));
        Assert.Equal(expected is null ? null : DateOnly.Parse(expected), since);
    }

    [Fact]
    public void Interest_is_base_rate_plus_points_over_the_days_of_default()
    {
        // Base rate 1.27 plus five points gives 6.27 for private customers, and plus nine points
        // gives 10.27 for businesses.
        Assert.Equal(6.27m, DunningRules.InterestRate(new BaseInterestRate(default, 1.27m), CustomerType.Private));
        Assert.Equal(10.27m, DunningRules.InterestRate(new BaseInterestRate(default, 1.27m), CustomerType.Business));
        // Both ends count: 8 to 17 March is 10 days. Without a default date there are no interest
        // days.
        Assert.Equal(10, DunningRules.InterestDays(new DateOnly(2026, 3, 8), new DateOnly(2026, 3, 17)));
        Assert.Equal(0, DunningRules.InterestDays(null, new DateOnly(2026, 3, 17)));
        // 1000 × 7.3 % × 10 / 365 = 2.00. A negative amount yields 0 rather than negative
        // interest.
        Assert.Equal(2.00m, DunningRules.Interest(1000m, 7.3m, 10));
        Assert.Equal(0m, DunningRules.Interest(-5m, 7.3m, 10));
    }

    [Fact]
    public void Levels_follow_each_other_after_their_waiting_days()
    {
        var invoice = Finalized(Doc(DocumentType.Invoice, Line(1, 1, 100m)));
        // Make.Doc dates documents 1 March, so the date is reset here to move the due date to 10
        // May.
        invoice.Date = new DateOnly(2026, 4, 26);                          // due 10 May
        var state = new PaymentState(119m, 0, 0, 0, invoice.DueDate, null);
        var settings = new DunningSettings();

        // Level 0 becomes due on 17 May, so nothing is proposed on 16 May. Level 1 follows 14 days
        // after level 0 went out on 20 May, so it is due on 3 June. After level 2 nothing more is
        // proposed, and neither is anything for a paid or cancelled invoice.
        Assert.Null(DunningRules.Propose(invoice, state, settings, null, null, new DateOnly(2026, 5, 16)));
        var first = DunningRules.Propose(invoice, state, settings, null, null, new DateOnly(2026, 5, 20))!;
        Assert.Equal((0, new DateOnly(2026, 5, 17)), (first.Level.Level, first.DueSince));
        var second = DunningRules.Propose(invoice, state, settings, 0, new DateOnly(2026, 5, 20), new DateOnly(2026, 6, 3))!;
        Assert.Equal((1, new DateOnly(2026, 6, 3)), (second.Level.Level, second.DueSince));

        Assert.Null(DunningRules.Propose(invoice, state, settings, 2, new DateOnly(2026, 6, 3), new DateOnly(2026, 9, 1)));
        Assert.Null(DunningRules.Propose(invoice, state with { Paid = 119m }, settings, null, null, new DateOnly(2026, 9, 1)));
        invoice.Status = DocumentStatus.Cancelled;
        Assert.Null(DunningRules.Propose(invoice, state, settings, null, null, new DateOnly(2026, 9, 1)));
    }

    [Fact]
    public void Base_rate_is_looked_up_by_day_and_outdated_after_each_half_year()
    {
        var settings = new DunningSettings
        {
            BaseRates = [new(new DateOnly(2025, 1, 1), 2.27m), new(new DateOnly(2025, 7, 1), 1.27m)],
        };

        // The entry with the latest start on or before the day applies, and a day before the first
        // entry has none. On 1 Feb 2026 the 1 July 2025 entry counts as outdated, but on 1 Aug
        // 2025 it does not.
        Assert.Equal(2.27m, settings.BaseRateOn(new DateOnly(2025, 6, 30))!.Percent);
        Assert.Equal(1.27m, settings.BaseRateOn(new DateOnly(2025, 12, 31))!.Percent);
        Assert.Null(settings.BaseRateOn(new DateOnly(2024, 12, 31)));
        Assert.False(settings.IsBaseRateOutdated(new DateOnly(2025, 8, 1)));
        Assert.True(settings.IsBaseRateOutdated(new DateOnly(2026, 2, 1)));
    }
}
