using App.Core.Domain;

namespace App.Core.Domain;

/// <summary>
/// An entry in the office calendar. It references customer and project by id.
/// </summary>
public sealed class Appointment : Entity
{
    public string Title { get; set; } = "";
    public AppointmentType Type { get; set; } = AppointmentType.Work;
    public AppointmentStatus Status { get; set; }
    public DateOnly Date { get; set; }
    /// <summary>
    /// Defaults give a one-hour slot from 8:00 to 9:00.
    /// </summary>
    public TimeOnly Start { get; set; } = new(8, 0);
    public TimeOnly End { get; set; } = new(9, 0);
    public bool AllDay { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? ProjectId { get; set; }
    /// <summary>
    /// Team member ids; an empty list means nobody is assigned.
    /// </summary>
    public List<Guid> AssigneeIds { get; set; } = [];
    public string? Location { get; set; }
    public string? Notes { get; set; }
    /// <summary>What was found during this visit.</summary>
    public string? Report { get; set; }
    /// <summary>
    /// The enum default is passed to NextDate, where any value not listed returns the same date.
    /// </summary>
    public AppointmentRecurrence Recurrence { get; set; }

    /// <summary>The invoice behind this appointment, if any.</summary>
    public Guid? InvoiceId { get; set; }

    /// <summary>The template invoice this appointment is repeated from.</summary>
    public Guid? TemplateInvoiceId { get; set; }

    /// <summary>The next entry of a series.</summary>
    public Guid? NextId { get; set; }

    /// <summary>Date of the next entry of a series.</summary>
    public static DateOnly NextDate(DateOnly date, AppointmentRecurrence recurrence) => recurrence switch
    {
        AppointmentRecurrence.Weekly => date.AddDays(7),
        AppointmentRecurrence.Monthly => date.AddMonths(1),
        AppointmentRecurrence.Quarterly => date.AddMonths(3),
        AppointmentRecurrence.HalfYearly => date.AddMonths(6),
        AppointmentRecurrence.Yearly => date.AddYears(1),
        _ => date,
    };

    /// <summary>Duration in minutes; zero for all-day entries.</summary>
    public int DurationMinutes => AllDay ? 0 : (int)(End - Start).TotalMinutes;
}
