/*
 * Checks an appointment's title and time range and returns each failure as a field name with a
 * message; an empty list means it passed.
 */
using App.Core.Domain;
using App.Core.Resources;

namespace App.Core.Validation;

/// <summary>
/// Pure validation for Appointment before it is persisted.
/// </summary>
public static class AppointmentValidator
{
    public static IReadOnlyList<ValidationError> Validate(Appointment appointment)
    {
        var errors = new List<ValidationError>();

        if (string.IsNullOrWhiteSpace(appointment.Title))
            errors.Add(new ValidationError(nameof(Appointment.Title), Messages.Appointment_TitleRequired));

        // All-day appointments skip this check. Otherwise End must be strictly after Start, so End
        // equal to Start fails.
        if (!appointment.AllDay && appointment.End <= appointment.Start)
            errors.Add(new ValidationError(nameof(Appointment.End), Messages.Appointment_EndBeforeStart));

        return errors;
    }
}
