using App.Core.Domain;
using App.Core.Payments;

namespace App.Core.Dunning;

/// <summary>
/// A proposed dunning step: for an overdue invoice, which level is due next
/// and since when.
/// </summary>
public sealed record DunningProposal(
    Document Invoice,
    PaymentState State,
    DunningLevel Level,
    DateOnly DueSince,
    int? LastLevel,
    DateOnly? LastReminderDate);
