/*
 * Schedules invoices from a template document at a chosen interval, monthly by default.
 */
using System;

namespace App.Core.Domain;

/// <summary>Wiederkehrende Rechnung nach einem Muster-Beleg.</summary>
public sealed class RecurringInvoice : Entity
{
    public string Name { get; set; } = "";

    /// <summary>Der Muster-Beleg.</summary>
    public Guid TemplateDocumentId { get; set; }

    public RecurrenceInterval Interval { get; set; } = RecurrenceInterval.Monthly;

    /// <summary>Nächster Fälligkeitstag.</summary>
    public DateOnly NextDate { get; set; }

    public bool IsActive { get; set; } = true;
    public DateTime? LastCreatedAt { get; set; }

    /// <summary>
    /// Due when active and NextDate is today or earlier; an overdue date stays due while active
    /// until NextDate is moved forward.
    /// </summary>
    public bool IsDue(DateOnly today) => IsActive && NextDate <= today;
}
