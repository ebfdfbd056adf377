using App.Core.Calculation;
using App.Core.Domain;
using App.Core.Payments;

namespace App.Core.Dunning;

/// <summary>
/// The dunning run: who owes us, by how much, since when.
/// </summary>
public static class DunningRules
{
    /// <summary>Delay interest rate: the base rate plus 5 points for private customers, 9 points otherwise.</summary>
    public static decimal InterestRate(BaseInterestRate baseRate, CustomerType customerType)
        => baseRate.Percent + (customerType is CustomerType.Private ? 5 : 9);

    /// <summary>
    /// The date from which the customer is in default: three days after a first reminder
    /// sent after the due date, and for customers other than private ones no later than
    /// 31 days after the due date, whichever comes first.
    /// </summary>
    public static DateOnly? DefaultSince(
        DateOnly dueDate, CustomerType customerType, DateOnly? firstReminderDate)
    {
        // Only a reminder dated strictly after the due date starts default; one sent on or before
        // the due date is ignored. Example: due 1 March, reminder 5 March, default from 8 March.
        DateOnly? reminder = firstReminderDate.HasValue && firstReminderDate.Value > dueDate
            ? firstReminderDate.Value.AddDays(3)
            : null;
        // Only non-private customers get this fallback, so a private customer with no qualifying
        // reminder yields null. Example: due 1 March gives 1 April.
        DateOnly? thirtyDaysAfter = customerType is not CustomerType.Private ? dueDate.AddDays(31) : null;

        // With both dates present the earlier wins; otherwise whichever one exists, or null when
        // neither does.
        return reminder.HasValue && thirtyDaysAfter.HasValue
            ? (reminder.Value < thirtyDaysAfter.Value ? reminder : thirtyDaysAfter)
            : reminder ?? thirtyDaysAfter;
    }

    /// <summary>
    /// Days of interest up to the run date, both ends counted.
    /// </summary>
    public static int InterestDays(DateOnly? defaultSince, DateOnly today)
        => defaultSince is { } since ? Math.Max(0, today.DayNumber - since.DayNumber + 1) : 0;

    /// <summary>Interest on the open amount at the yearly rate over the given days, rounded.</summary>
    public static decimal Interest(decimal open, decimal ratePercent, int days)
        => open <= 0 || days <= 0
            ? 0
            : DocumentCalculator.Round(open * ratePercent / 100m * days / 365m);

    /// <summary>
    /// The next level for an open invoice that is overdue on <paramref name="today"/>,
    /// or null when none is due yet — and when the invoice is not payable at all or is
    /// already settled.
    /// </summary>
    public static DunningProposal? Propose(
        Document invoice, PaymentState state, DunningSettings settings,
        int? lastReminderLevel, DateOnly? lastReminderDate, DateOnly today)
    {
        // Not payable or nothing open left means no reminder, even when the due date has long
        // passed.
        if (!OpenItems.CanBePaid(invoice) || state.Open <= 0)
        {
            return null;
        }

        // A null level means the last configured level has been reached, so the run stops
        // proposing for this invoice.
        var level = settings.LevelAfter(lastReminderLevel);
        if (level is null)
        {
            return null;
        }

        // Gaps count from the last reminder; the first one from the due date.
        var since = lastReminderDate ?? invoice.DueDate;
        // Example: due 10 May, level gap 14 days, no earlier reminder gives a proposal from 24
        // May; a later level counts from its predecessor's date instead.
        var due = since.AddDays(level.DaysAfterPrevious);
        // The returned DueSince is the computed date, not today, so a late run still reports when
        // the level fell due.
        return today < due
            ? null
            : new DunningProposal(invoice, state, level, due, lastReminderLevel, lastReminderDate);
    }
}
