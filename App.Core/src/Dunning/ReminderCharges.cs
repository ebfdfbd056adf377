namespace App.Core.Dunning;

/// <summary>
/// What a reminder adds on top of its invoice.
/// </summary>
public sealed record ReminderCharges(decimal Interest, decimal InterestRate, int InterestDays, decimal FlatFee)
{
    /// <summary>
    /// Shared zero instance for reminders that add nothing; being a record it has no setters to
    /// alter it.
    /// </summary>
    public static readonly ReminderCharges None = new(0, 0, 0, 0);
}
