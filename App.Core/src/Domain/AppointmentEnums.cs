/*
 * Holds the series recurrence, status and kind of an appointment; None stands for no recurrence.
 */
namespace App.Core.Domain;

/// <summary>Art der Wiederholung einer Serie.</summary>
public enum AppointmentRecurrence
{
    None,
    Weekly,
    Monthly,
    Quarterly,
    HalfYearly,
    Yearly
}

public enum AppointmentStatus
{
    Planned,
    Done,
    Cancelled
}

public enum AppointmentType
{
    Visit,
    Work,
    Consultation,
    Maintenance,
    Other
}
